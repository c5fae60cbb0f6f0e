/*
 * Builds action plans with ActionAdvisor.Build from a disk, a diagnosis and an optional scan, then
 * checks the urgency and the ordered step titles for each health status. Titles are compared
 * against localized strings from S.T. The constructor fixes the UI language to English, so detail
 * texts can be compared word for word. Diagnoses come from the local helper rather than
 * HealthAnalyzer, except in the first test, where the plan is built from a real analysis.
 */
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;
using static DiskCheckTW.Core.Tests.TestData;

namespace DiskCheckTW.Core.Tests;

public class ActionAdvisorTests
{
    public ActionAdvisorTests() => Language("en-US");

    /// <summary>
    /// Hours and life stay null unless a test sets them, and findings default to an empty array
    /// through params.
    /// </summary>
    private static Diagnosis Diagnosis(HealthStatus status, ulong? hours = null, int? life = null, params Finding[] findings) => new()
    {
        Status = status, StatusText = "", Summary = "", Findings = findings, PowerOnHours = hours, LifeRemainingPercent = life,
    };

    private static Finding Finding(FindingSeverity severity, string code) =>
        new() { Severity = severity, Code = code, Title = code, Detail = "", Impact = "", Advice = "" };

    private static string[] Titles(ActionPlan plan) => plan.Steps.Select(s => s.Title).ToArray();

    [Fact]
    public void DangerPutsTheReadOnlyStepFirstAndAddsSystemAndScanSteps()
    {
        // Critical warning bit 3 is set. The test name ties it to the read-only step that must
        // come first. The disk is also marked as the system disk.
        var disk = NvmeDisk(Nvme(warning: 0b1000), systemDisk: true);
        // The same scan, with 2 error blocks out of 100, feeds both the analysis and the plan. The
        // sixth step's detail repeats that count.
        var plan = ActionAdvisor.Build(disk, HealthAnalyzer.Analyze(disk, Scan(ok: 98, error: 2)), Scan(ok: 98, error: 2));
        Assert.Equal(ActionUrgency.Immediate, plan.Urgency);
        Assert.Equal([S.T("A012"), S.T("A001"), S.T("A003"), S.T("A005"), S.T("A008"), S.T("A010")], Titles(plan));
        Assert.Equal("Before anything else, copy your important files from this disk to another disk or to cloud storage.", plan.Steps[1].Detail);
        Assert.Contains("2 blocks", plan.Steps[5].Detail);

        // With no NVMe data, no system flag and no scan, only three Danger steps remain. The first
        // detail names drive C:, which TestData.Ata sets.
        var plain = ActionAdvisor.Build(Ata(DriveKind.Hdd), Diagnosis(HealthStatus.Danger));
        Assert.Equal([S.T("A001"), S.T("A003"), S.T("A005")], Titles(plain));
        Assert.Contains("C:", plain.Steps[0].Detail);
        var systemHdd = new PhysicalDiskInfo { Kind = DriveKind.Hdd, IsSystemDisk = true };
        // Steps[2] is the replacement step. On a system disk, its detail ends with the A007 text.
        Assert.EndsWith(S.T("A007"), ActionAdvisor.Build(systemHdd, Diagnosis(HealthStatus.Danger)).Steps[2].Detail);
    }

    [Fact]
    public void CautionAddsStepsForItsFindingsAndAlwaysEndsWithCheckAgain()
    {
        // Life 10 and two Caution findings give five steps in all, between the same first and last
        // steps.
        var plan = ActionAdvisor.Build(Ata(DriveKind.SataSsd), Diagnosis(HealthStatus.Caution, life: 10, findings:
            [Finding(FindingSeverity.Caution, "TEMP_HIGH"), Finding(FindingSeverity.Caution, "ATA_C5")]));
        Assert.Equal(ActionUrgency.Soon, plan.Urgency);
        Assert.Equal([S.T("A016"), S.T("A018"), S.T("A020"), S.T("A022"), S.T("A024")], Titles(plan));

        // An Info finding adds no step, so only the opening step and the closing check-again step
        // remain.
        var bare = ActionAdvisor.Build(Ata(DriveKind.Hdd), Diagnosis(HealthStatus.Caution, findings: [Finding(FindingSeverity.Info, "ATA_05")]));
        Assert.Equal([S.T("A016"), S.T("A024")], Titles(bare));
    }

    [Fact]
    public void NormalAddsItsOptionalSteps()
    {
        // Together, 35000 hours, life 30, an Info C7 finding and a cancelled scan give four
        // optional steps after the two base ones.
        var plan = ActionAdvisor.Build(Ata(DriveKind.Hdd), Diagnosis(HealthStatus.Normal, hours: 35000, life: 30,
            findings: Finding(FindingSeverity.Info, "ATA_C7")), Scan(ok: 5, cancelled: true));
        Assert.Equal(ActionUrgency.Routine, plan.Urgency);
        Assert.Equal([S.T("A028"), S.T("A030"), S.T("A032"), S.T("A034"), S.T("A036"), S.T("A038")], Titles(plan));
        Assert.Equal("Check this disk again every 3 months.", plan.Steps[1].Detail);
        Assert.Contains("30 %", plan.Steps[4].Detail);

        // With life 31, no findings and no scan, no optional step is added.
        var young = ActionAdvisor.Build(Ata(DriveKind.SataSsd), Diagnosis(HealthStatus.Normal, hours: 35000, life: 31));
        Assert.Equal([S.T("A028"), S.T("A030")], Titles(young));
    }

    [Theory]
    [InlineData("USB", "A044")]
    [InlineData("RAID", "A046")]
    [InlineData("usb", null)]
    public void InsufficientDataExplainsUsbAndRaid(string bus, string? extraStep)
    {
        var disk = new PhysicalDiskInfo { BusType = bus };
        var plan = ActionAdvisor.Build(disk, Diagnosis(HealthStatus.InsufficientData), Scan(ok: 10));
        Assert.Equal(ActionUrgency.CheckSetup, plan.Urgency);
        // Bus names are matched as given, so lowercase usb gets no extra step.
        string[] expected = extraStep is null
            ? [S.T("A042"), S.T("A048"), S.T("A050")]
            : [S.T("A042"), S.T(extraStep), S.T("A048"), S.T("A050")];
        Assert.Equal(expected, Titles(plan));
        // A cancelled scan drops the A050 step.
        Assert.DoesNotContain(S.T("A050"), Titles(ActionAdvisor.Build(disk, Diagnosis(HealthStatus.InsufficientData), Scan(ok: 10, cancelled: true))));
    }

    [Theory]
    [InlineData(500_107_862_016L, "Get a new disk: a 512 GB disk or larger.")]
    [InlineData(0L, "Get a new disk: a disk at least as large as the current one.")]
    [InlineData(24_000_000_000_000L, "Get a new disk: a disk of 24,000 GB or larger.")]
    public void CapacityAdviceSuggestsTheNextCommonSize(long sizeBytes, string detail)
    {
        // The first size equals the TestData.Ata size, 500,107,862,016 bytes, and gets 512 GB. A
        // zero size gets the generic wording. 24 TB is written out as 24,000 GB.
        var disk = new PhysicalDiskInfo { Kind = DriveKind.SataSsd, SizeBytes = sizeBytes };
        Assert.Equal(detail, ActionAdvisor.Build(disk, Diagnosis(HealthStatus.Danger)).Steps[2].Detail);
    }
}
