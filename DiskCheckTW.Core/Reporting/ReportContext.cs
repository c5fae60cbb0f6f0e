/*
 * Carries report metadata; MaskSerial defaults to true, so serials are masked unless a caller
 * turns it off.
 */
namespace DiskCheckTW.Core.Reporting;

public sealed class ReportContext
{
    public DateTime GeneratedAt { get; init; }
    public string OsDescription { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public bool MaskSerial { get; init; } = true;
}
