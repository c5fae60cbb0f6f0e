/*
 * Runs HealthAnalyzer.Analyze on made-up ATA and NVMe disks, with and without a surface scan. The
 * tests check the resulting status, the finding codes and their order, and derived readings such
 * as temperature, power-on hours and remaining life. Most cases sit on a boundary: a threshold
 * reached at equality, a limit one unit either side, or a value outside a plausible range. The
 * constructor sets the English UI language, so titles and details can be compared as exact text.
 */
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;
using static DiskCheckTW.Core.Tests.TestData;

namespace DiskCheckTW.Core.Tests;

public class HealthAnalyzerTests
{
    public HealthAnalyzerTests() => Language("en-US");

    private static string[] Codes(Diagnosis d) => d.Findings.Select(f => f.Code).ToArray();

    [Fact]
    public void ThresholdReachedAtEqualityIsDanger()
    {
        // A current value equal to the threshold, 36 and 36, counts as reached and gives one
        // finding and Danger.
        var reached = HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, Attr(0x01, current: 36, threshold: 36)));
        Assert.Equal(HealthStatus.Danger, reached.Status);
        Assert.Equal("SMART attribute 01 has reached its failure threshold", reached.Findings.Single().Title);

        // 37 is above 36, and attribute 03 with threshold 0 and current 1 also gives no finding.
        var above = HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, Attr(0x01, current: 37, threshold: 36), Attr(0x03, current: 1, threshold: 0)));
        Assert.Equal(HealthStatus.Normal, above.Status);
        Assert.Empty(above.Findings);
    }

    [Fact]
    public void OnlyAnExplicitFailingStatusIsDanger()
    {
        // The failing flag alone gives ATA_FAILING_NOW. The same attribute without the flag stays
        // Normal.
        var failing = new PhysicalDiskInfo { Kind = DriveKind.Hdd, AtaSmart = new AtaSmartData { Attributes = [Attr(0x09)], SmartReturnStatusFailing = true } };
        Assert.Equal(["ATA_FAILING_NOW"], Codes(HealthAnalyzer.Analyze(failing)));
        Assert.Equal(HealthStatus.Normal, HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, Attr(0x09))).Status);
    }

    [Fact]
    public void NonzeroSectorCountsAreCautionWhileCrcErrorsStayInfo()
    {
        // Nonzero raw counts on 05, C5 and C6 are Caution, while a C7 count is only Info.
        var sectors = HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, Attr(0x05, raw: 8), Attr(0xC5, raw: 2), Attr(0xC6, raw: 1), Attr(0xC7, raw: 4)));
        Assert.Equal(HealthStatus.Caution, sectors.Status);
        // Cautions come before the Info finding.
        Assert.Equal(["ATA_05", "ATA_C5", "ATA_C6", "ATA_C7"], Codes(sectors));
        // The raw count 8 appears in both the title and the detail.
        Assert.Equal("Reallocated sectors (attribute 05): 8", sectors.Findings[0].Title);
        Assert.Contains("8", sectors.Findings[0].Detail);

        // A zero 05 count plus a C7 count stays Normal, because an Info finding does not raise the
        // status.
        var crcOnly = HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, Attr(0x05, raw: 0), Attr(0xC7, raw: 4)));
        Assert.Equal(HealthStatus.Normal, crcOnly.Status);
        Assert.Equal(FindingSeverity.Info, crcOnly.Findings.Single().Severity);
    }

    [Theory]
    [InlineData(DriveKind.SataSsd, 69, false)]
    [InlineData(DriveKind.SataSsd, 70, true)]
    [InlineData(DriveKind.Hdd, 55, true)]
    public void TemperatureLimitIs70ForSataSsdAnd55Otherwise(DriveKind kind, int celsius, bool high)
    {
        // The bits above the low byte are set, so the low byte alone must give the temperature:
        // for example, 0x2846 reads as 70. The limit counts at equality: 70 on a SATA SSD and 55
        // on an HDD both give TEMP_HIGH, while 69 does not.
        var d = HealthAnalyzer.Analyze(Ata(kind, "SmartSsd", Attr(0xC2, raw: (ulong)(0x2800 | celsius))));
        Assert.Equal(celsius, d.TemperatureCelsius);
        Assert.Equal(high, Codes(d).Contains("TEMP_HIGH"));
    }

    [Fact]
    public void ImplausibleC2FallsBackToBe()
    {
        // A C2 raw value of 0 is not used as a temperature, so BE's value of 41 is taken instead.
        Assert.Equal(41, HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, Attr(0xC2, raw: 0), Attr(0xBE, raw: 41))).TemperatureCelsius);
    }

    [Fact]
    public void PowerOnHoursAndCyclesKeepTheLow32Bits()
    {
        // 0x1_0000_2710 keeps 0x2710, which is 10000 hours. 0x2_0000_0005 keeps 5 power cycles.
        var d = HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, Attr(0x09, raw: 0x1_0000_2710), Attr(0x0C, raw: 0x2_0000_0005)));
        Assert.Equal(10000UL, d.PowerOnHours);
        Assert.Equal(5UL, d.PowerCycles);
    }

    [Fact]
    public void SsdLifeAtTenPercentIsCaution()
    {
        // WDC rule: 100 minus byte 1 of the raw value.
        var ten = HealthAnalyzer.Analyze(Ata(DriveKind.SataSsd, "SmartWdc", Attr(0xE6, raw: 90 << 8)));
        // A byte 1 value of 90 gives 100 - 90 = 10 percent, which triggers SSD_LIFE_LOW. A value
        // of 89 gives 11 percent and no finding.
        Assert.Equal(10, ten.LifeRemainingPercent);
        Assert.Equal(["SSD_LIFE_LOW"], Codes(ten));
        Assert.Empty(HealthAnalyzer.Analyze(Ata(DriveKind.SataSsd, "SmartWdc", Attr(0xE6, raw: 89 << 8))).Findings);
        // Life is read for SATA SSDs only.
        Assert.Null(HealthAnalyzer.Analyze(Ata(DriveKind.Hdd, "SmartWdc", Attr(0xE6, raw: 90 << 8))).LifeRemainingPercent);
    }

    [Fact]
    public void EachNvmeWarningBitIsAFindingAndUnknownBitsAreReportedOnce()
    {
        // 0b1110_0101 is 0xE5. Bits 0 and 2 each get a named finding. Bits 5 to 7 share one
        // unknown finding whose title shows the whole byte.
        var d = HealthAnalyzer.Analyze(NvmeDisk(Nvme(warning: 0b1110_0101)));
        Assert.Equal(HealthStatus.Danger, d.Status);
        Assert.Equal(["NVME_WARNING", "NVME_WARNING", "NVME_WARNING_UNKNOWN"], Codes(d));
        Assert.Equal("NVMe critical warning: spare space is running low", d.Findings[0].Title);
        Assert.Equal("NVMe critical warning: reliability has dropped", d.Findings[1].Title);
        Assert.Equal("Unknown NVMe critical warning (0xE5)", d.Findings[2].Title);
    }

    [Fact]
    public void NvmeSpareMediaErrorsAndWearRules()
    {
        // Spare 9 below threshold 10 is flagged, but equal values are not.
        Assert.Equal(["NVME_SPARE_LOW"], Codes(HealthAnalyzer.Analyze(NvmeDisk(Nvme(spare: 9, spareThreshold: 10)))));
        Assert.Empty(HealthAnalyzer.Analyze(NvmeDisk(Nvme(spare: 10, spareThreshold: 10))).Findings);
        Assert.Equal(["NVME_MEDIA_ERRORS"], Codes(HealthAnalyzer.Analyze(NvmeDisk(Nvme(mediaErrors: 1)))));

        // Percentage used 90 is Caution, while 89 gives no finding.
        var worn = HealthAnalyzer.Analyze(NvmeDisk(Nvme(used: 90)));
        Assert.Equal(HealthStatus.Caution, worn.Status);
        Assert.Equal(["NVME_USED_HIGH"], Codes(worn));
        Assert.Empty(HealthAnalyzer.Analyze(NvmeDisk(Nvme(used: 89))).Findings);

        // Used 120 gives life 0, not -20. The 313 K from TestData.Nvme reads as 40 °C.
        var beyond = HealthAnalyzer.Analyze(NvmeDisk(Nvme(used: 120)));
        Assert.Equal(0, beyond.LifeRemainingPercent);
        Assert.Equal(40, beyond.TemperatureCelsius);
    }

    [Fact]
    public void MissingHealthDataIsInsufficientUnlessTheScanFoundErrors()
    {
        // A reason string with no SMART data gives one finding that quotes the reason, plus the
        // Insufficient data status text.
        var unreadable = new PhysicalDiskInfo { Kind = DriveKind.Hdd, HealthUnavailableReason = "USB bridge" };
        var d = HealthAnalyzer.Analyze(unreadable);
        Assert.Equal(HealthStatus.InsufficientData, d.Status);
        Assert.Equal("The disk's health data could not be read: USB bridge", d.Findings.Single().Detail);
        Assert.Equal("Insufficient data", d.StatusText);

        // ATA data with no attributes also counts as insufficient.
        Assert.Equal(HealthStatus.InsufficientData, HealthAnalyzer.Analyze(Ata(DriveKind.Hdd)).Status);
        // Slow blocks do not stand in for missing health data, but a single error block makes the
        // status Danger.
        Assert.Equal(HealthStatus.InsufficientData, HealthAnalyzer.Analyze(unreadable, Scan(ok: 100, slow: 50)).Status);
        Assert.Equal(HealthStatus.Danger, HealthAnalyzer.Analyze(unreadable, Scan(ok: 99, error: 1)).Status);
    }

    [Fact]
    public void DataThatDoesNotFitTheKindCountsAsMissing()
    {
        // An NVMe-kind disk that carries only ATA attributes counts as having missing data, and
        // the finding's detail names the kind.
        var nvmeWithAta = Ata(DriveKind.NvmeSsd, Attr(0x09, raw: 10));
        var d = HealthAnalyzer.Analyze(nvmeWithAta);
        Assert.Equal(HealthStatus.InsufficientData, d.Status);
        Assert.Equal(["HEALTH_FORMAT_MISMATCH"], Codes(d));
        Assert.Contains("NvmeSsd", d.Findings[0].Detail);
    }

    [Fact]
    public void SlowBlocksRaiseCautionOnlyAboveOnePercent()
    {
        var disk = Ata(DriveKind.Hdd, Attr(0x09));
        // 10 slow blocks out of 1000 is exactly 1 % and gives no finding. 11 out of 1000 is 1.1 %
        // and gives Caution.
        Assert.Empty(HealthAnalyzer.Analyze(disk, Scan(ok: 990, slow: 10)).Findings);
        var slow = HealthAnalyzer.Analyze(disk, Scan(ok: 989, slow: 11));
        Assert.Equal(HealthStatus.Caution, slow.Status);
        Assert.Equal("Slow areas: 1.1 % of blocks", slow.Findings.Single().Title);
    }

    [Fact]
    public void ScanErrorsAreDangerAndACancelledScanIsInfoOnly()
    {
        var disk = Ata(DriveKind.Hdd, Attr(0x09));
        // One error block out of 1000 is enough for SCAN_ERROR.
        Assert.Equal(["SCAN_ERROR"], Codes(HealthAnalyzer.Analyze(disk, Scan(ok: 999, error: 1))));

        // A cancelled scan adds only an Info SCAN_INCOMPLETE finding and leaves the status Normal.
        var cancelled = HealthAnalyzer.Analyze(disk, Scan(ok: 10, cancelled: true));
        Assert.Equal(HealthStatus.Normal, cancelled.Status);
        Assert.Equal(FindingSeverity.Info, cancelled.Findings.Single(f => f.Code == "SCAN_INCOMPLETE").Severity);
    }
}
