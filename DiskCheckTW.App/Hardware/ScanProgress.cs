using System;
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.App.Hardware;

/// <summary>Progress snapshot for a surface scan.</summary>
public sealed record ScanProgress(
    int CompletedBlocks,
    int BlocksTotal,
    int BlockIndex,
    BlockState BlockState,
    long BytesScanned,
    TimeSpan Elapsed,
    int ErrorCount,
    int SlowCount,
    double AvgLatencyMs,
    double MaxLatencyMs);
