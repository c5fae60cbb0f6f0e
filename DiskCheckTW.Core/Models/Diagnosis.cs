/*
 * Carries HealthAnalyzer's output: a status with its texts, findings whose Code strings
 * ActionAdvisor matches on, and optional readings.
 */
namespace DiskCheckTW.Core.Models;

public sealed class Finding
{
    public required FindingSeverity Severity { get; init; }
    public required string Code { get; init; } = "";
    public required string Title { get; init; } = "";
    public required string Detail { get; init; } = "";
    public required string Impact { get; init; } = "";
    public required string Advice { get; init; } = "";
}

public sealed class Diagnosis
{
    public required HealthStatus Status { get; init; }
    public required string StatusText { get; init; } = "";
    public required string Summary { get; init; } = "";
    public required IReadOnlyList<Finding> Findings { get; init; } = [];

    public int? TemperatureCelsius { get; init; }
    public ulong? PowerOnHours { get; init; }
    public ulong? PowerCycles { get; init; }
    /// <summary>
    /// Stays null when no value was read, as for HDDs or missing data.
    /// </summary>
    public int? LifeRemainingPercent { get; init; }
}
