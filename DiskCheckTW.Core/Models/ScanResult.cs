/*
 * Accumulates a surface scan's block counts, latencies and cancellation state; the counters are
 * settable so they can be updated during the scan.
 */
namespace DiskCheckTW.Core.Models;

public sealed class ScanResult
{
    public required ScanMode Mode { get; init; }
    public required DateTime StartedAt { get; init; }
    public TimeSpan Elapsed { get; set; }
    public long BytesScanned { get; set; }
    public required int BlocksTotal { get; init; }
    public int OkBlocks { get; set; }
    public int SlowBlocks { get; set; }
    public int ErrorBlocks { get; set; }
    public double AvgLatencyMs { get; set; }
    public double MaxLatencyMs { get; set; }

    /// <summary>
    /// When set, HealthAnalyzer adds an Info finding and uses AbortReason as its detail if present.
    /// </summary>
    public bool Cancelled { get; set; }
    public string? AbortReason { get; set; }

    public List<long> ErrorOffsets { get; } = [];
}
