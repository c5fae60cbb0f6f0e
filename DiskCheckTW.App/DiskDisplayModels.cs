/*
 * Records that carry disk, SMART attribute, NVMe and action-step values as ready-to-show strings
 * for the app.
 */
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.App;

public sealed record DiskChoice(PhysicalDiskInfo Disk)
{
    /// <summary>
    /// Size uses decimal gigabytes to two places, so 500107862016 bytes shows "500.11 GB". A blank
    /// model or a size of zero or less shows localized fallback text instead.
    /// </summary>
    public string Display
        => $"#{Disk.Index} {(!string.IsNullOrWhiteSpace(Disk.Model) ? Disk.Model : L.T("U071"))} {(Disk.SizeBytes > 0 ? $"{Disk.SizeBytes / 1_000_000_000d:0.##} GB" : L.T("U072"))} {string.Join(" ", Disk.DriveLetters)}";
}

public sealed record SmartRow(string Id, string Name, string Current, string Worst, string Threshold, string RawHex, string RawDecimal);

public sealed record NvmeRow(string Name, string Value);

public sealed record ActionDisplayStep(string Number, string Title, string Detail);
