/*
 * Holds the chosen interval, start time and scan type; the interval defaults to 3 months, a value
 * TaskXml accepts.
 */
namespace DiskCheckTW.Core.Scheduling;

public sealed class ScheduleSettings
{
    public bool Enabled { get; set; }
    public int IntervalMonths { get; set; } = 3;
    public DateTime StartAt { get; set; }
    public bool FullScan { get; set; }

    // Runtime state.
    public DateTime NextAt { get; set; }
    public DateTime? LastAt { get; set; }
    public string? LastResult { get; set; }
}
