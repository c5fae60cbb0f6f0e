namespace DiskCheckTW.Core.Models;

/// <summary>Physical drive identity and health data, independent of any WMI/IOCTL types.</summary>
public sealed class PhysicalDiskInfo
{
    /// <summary>
    /// Forms the raw device path, e.g. index 2 gives \\.\PhysicalDrive2.
    /// </summary>
    public int Index { get; init; }

    /// <summary>Raw device path.</summary>
    public string DevicePath => $@"\\.\PhysicalDrive{Index}";

    public string Model { get; init; } = "";
    public string? Vendor { get; init; }
    public string? Serial { get; init; }
    public string? Firmware { get; init; }

    /// <summary>
    /// Shown in the report as decimal GB plus the exact byte count.
    /// </summary>
    public long SizeBytes { get; init; }
    public int? LogicalSectorSize { get; init; }

    /// <summary>
    /// "Unknown" acts as a sentinel that the report swaps for the localized label.
    /// </summary>
    public string BusType { get; init; } = "Unknown";
    public DriveKind Kind { get; init; }

    public IReadOnlyList<string> DriveLetters { get; init; } = Array.Empty<string>();
    public bool IsSystemDisk { get; init; }

    /// <summary>Diagnostic reason why health data could not be read.</summary>
    public string? HealthUnavailableReason { get; init; }

    public AtaSmartData? AtaSmart { get; init; }
    public NvmeHealthLog? NvmeHealth { get; init; }
}
