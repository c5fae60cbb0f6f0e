/*
 * Builds made-up SMART attributes, ATA and NVMe disks and scan results with fixed values that the
 * tests assert on. It also sets the UI culture that S reads, and checks that generated HTML closes
 * every element in the order it was opened.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.Core.Tests;

/// <summary>Made-up disks and small checks shared by the tests.</summary>
internal static class TestData
{
    /// <summary>
    /// Changes the current thread's UI culture, which stays in place for later code on that thread,
    /// so each test that compares text sets it first.
    /// </summary>
    public static void Language(string name) => CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(name);

    /// <summary>
    /// Worst mirrors current, the threshold defaults to none, and the name carries the id in two
    /// hex digits, such as Attr 0C.
    /// </summary>
    public static SmartAttribute Attr(byte id, byte current = 100, byte? threshold = null, ulong raw = 0) =>
        new() { Id = id, Current = current, Worst = current, Threshold = threshold, Raw = raw, Name = $"Attr {id:X2}" };

    public static PhysicalDiskInfo Ata(DriveKind kind, params SmartAttribute[] attributes) => Ata(kind, null, attributes);

    /// <summary>
    /// Each ATA disk gets a SATA bus, a 500,107,862,016-byte size and drive C:. The advisor and
    /// report tests assert on these values.
    /// </summary>
    public static PhysicalDiskInfo Ata(DriveKind kind, string? profile, params SmartAttribute[] attributes) => new()
    {
        Model = "Test Disk 1000",
        Kind = kind,
        BusType = "SATA",
        SizeBytes = 500_107_862_016,
        DriveLetters = ["C:"],
        AtaSmart = new AtaSmartData { Attributes = attributes, VendorProfile = profile },
    };

    /// <summary>
    /// 313 K is 40 °C. By default, wear 5 and spare 100 against threshold 10 give no NVMe finding.
    /// </summary>
    public static NvmeHealthLog Nvme(byte warning = 0, byte spare = 100, byte spareThreshold = 10, byte used = 5, ulong mediaErrors = 0) => new()
    {
        CriticalWarning = warning, TemperatureKelvin = 313, AvailableSpare = spare, AvailableSpareThreshold = spareThreshold,
        PercentageUsed = used, DataUnitsRead = 2_000_000, DataUnitsWritten = 1_000_000, PowerCycles = 12, PowerOnHours = 900,
        UnsafeShutdowns = 1, MediaErrors = mediaErrors, ErrorLogEntries = 0,
    };

    public static PhysicalDiskInfo NvmeDisk(NvmeHealthLog log, bool systemDisk = false) => new()
    {
        Model = "Test NVMe 512", Kind = DriveKind.NvmeSsd, BusType = "NVMe", SizeBytes = 512_110_190_592,
        IsSystemDisk = systemDisk, NvmeHealth = log,
    };

    /// <summary>
    /// The block total is the sum of the three counts, so 98 ok plus 2 errors gives 100 blocks.
    /// </summary>
    public static ScanResult Scan(int ok, int slow = 0, int error = 0, bool cancelled = false) => new()
    {
        Mode = ScanMode.QuickSample, StartedAt = new DateTime(2025, 3, 1, 10, 0, 0), BlocksTotal = ok + slow + error,
        OkBlocks = ok, SlowBlocks = slow, ErrorBlocks = error, Cancelled = cancelled,
    };

    private static readonly HashSet<string> VoidTags = ["meta", "br"];

    /// <summary>Every opened element is closed in order; void elements need no end tag.</summary>
    public static void AssertBalanced(string html)
    {
        var open = new Stack<string>();
        // The pattern captures an optional slash and the tag name, and ignores everything else up
        // to the closing bracket.
        foreach (Match tag in Regex.Matches(html, @"<(/?)([a-zA-Z][a-zA-Z0-9]*)[^>]*>"))
        {
            var name = tag.Groups[2].Value.ToLowerInvariant();
            if (VoidTags.Contains(name)) continue;
            // An end tag must match the most recently opened tag. A stray end tag is compared with
            // a marker that cannot equal a tag name.
            if (tag.Groups[1].Value == "") open.Push(name);
            else Assert.Equal(open.Count > 0 ? open.Pop() : "(nothing open)", name);
        }
        // Any element still open at the end fails the check.
        Assert.Empty(open);
    }
}
