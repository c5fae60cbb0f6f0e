/*
 * Generates HTML with ReportGenerator.GenerateHtml from a disk, its analysis and an optional scan.
 * The tests check markup fragments, serial masking, encoding, the lang attribute, the next-check
 * date and the error-offset list. The Report helper runs HealthAnalyzer first, so each report
 * matches its disk's own diagnosis. There is no constructor, so each test sets the UI language
 * itself, and AssertBalanced checks the tag nesting of whole documents.
 */
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;
using DiskCheckTW.Core.Reporting;
using static DiskCheckTW.Core.Tests.TestData;

namespace DiskCheckTW.Core.Tests;

public class ReportGeneratorTests
{
    /// <summary>
    /// A fixed date and fixed texts keep the output repeatable. 30 November plus three months gives
    /// the 2026-02-28 next-check date expected below.
    /// </summary>
    private static readonly ReportContext Context = new() { GeneratedAt = new DateTime(2025, 11, 30, 14, 5, 0), OsDescription = "Windows 11", AppVersion = "1.0.0" };

    private static string Report(PhysicalDiskInfo disk, ScanResult? scan = null, ReportContext? context = null) =>
        ReportGenerator.GenerateHtml(disk, HealthAnalyzer.Analyze(disk, scan), scan, context ?? Context);

    [Fact]
    public void TheAppsJobAnalyzeAdviseAndReport()
    {
        Language("en-US");
        // A reallocated count of 8 makes this Caution, so the plan is Soon and the report uses the
        // caution and soon classes.
        var disk = Ata(DriveKind.SataSsd, Attr(0x05, raw: 8), Attr(0x09, raw: 1200), Attr(0xC2, raw: 38));
        var scan = Scan(ok: 2000);
        var diagnosis = HealthAnalyzer.Analyze(disk, scan);
        var plan = ActionAdvisor.Build(disk, diagnosis, scan);
        var html = ReportGenerator.GenerateHtml(disk, diagnosis, scan, Context);

        Assert.Equal(HealthStatus.Caution, diagnosis.Status);
        Assert.Equal(ActionUrgency.Soon, plan.Urgency);
        Assert.Contains("<p class=\"status status-caution\">Caution</p>", html);
        Assert.Contains("<section class=\"action action-soon\">", html);
        Assert.Contains(plan.Headline, html);
        Assert.Contains("Reallocated sectors (attribute 05): 8", html);
        Assert.Contains("<tr><th>Power-on time</th><td>1200 hours</td></tr>", html);
        Assert.Contains($"<a href=\"{OfficialLinks.OfficialSite}\">", html);
        AssertBalanced(html);
    }

    [Fact]
    public void SerialsAreMaskedToTheirFirstFourCharacters()
    {
        Language("en-US");
        // A serial of exactly four characters is masked in full, and a blank serial shows as
        // Unknown.
        Assert.Equal("ABCD****", ReportGenerator.MaskSerial("ABCD1234"));
        Assert.Equal("****", ReportGenerator.MaskSerial("ABCD"));
        Assert.Equal("Unknown", ReportGenerator.MaskSerial(" "));

        var disk = new PhysicalDiskInfo { Serial = "ABCD1234" };
        Assert.Contains("<td>ABCD****</td>", Report(disk));
        // Setting MaskSerial to false in the context shows the serial unmasked.
        Assert.Contains("<td>ABCD1234</td>", Report(disk, context: new ReportContext { MaskSerial = false }));
    }

    [Fact]
    public void DynamicValuesAreHtmlEncoded()
    {
        Language("en-US");
        // Both the model name and the reason string must come out encoded.
        var html = Report(new PhysicalDiskInfo { Model = "<script>x</script>", HealthUnavailableReason = "a & b" });
        Assert.DoesNotContain("<script>", html);
        Assert.Contains("&lt;script&gt;x&lt;/script&gt;", html);
        Assert.Contains("a &amp; b", html);
    }

    [Theory]
    [InlineData("zh-TW", "zh-Hant")]
    [InlineData("fr-FR", "en")]
    public void LangFollowsTheUiLanguage(string culture, string lang)
    {
        // A Traditional Chinese UI gives zh-Hant, while fr-FR falls back to en.
        Language(culture);
        Assert.Contains($"<html lang=\"{lang}\">", Report(new PhysicalDiskInfo()));
    }

    [Fact]
    public void NextCheckIsThreeMonthsLaterClampedToTheMonthEnd()
    {
        Language("en-US");
        // Attribute 09 alone keeps the status Normal. The next check lands in February, which has
        // no 30th, so the date falls back to the 28th.
        var html = Report(Ata(DriveKind.Hdd, Attr(0x09, raw: 10)));
        Assert.Contains("<p class=\"next-check\">Next recommended check: 2026-02-28</p>", html);
        // Only the routine plan shows a next check.
        Assert.DoesNotContain("next-check\">", Report(Ata(DriveKind.Hdd, Attr(0x05, raw: 1))));
    }

    [Fact]
    public void AtMostFiftyErrorOffsetsAreListed()
    {
        Language("en-US");
        var scan = Scan(ok: 100);
        // Sixty offsets, 1000000 to 1000059, are added, and only the first 50, up to 1000049, must
        // appear.
        scan.ErrorOffsets.AddRange(Enumerable.Range(0, 60).Select(i => 1_000_000L + i));
        var html = Report(Ata(DriveKind.Hdd, Attr(0x09)), scan);
        Assert.Contains("(at most 50 are listed", html);
        Assert.Contains("1000049</p>", html);
        Assert.DoesNotContain("1000050", html);
    }

    [Theory]
    [InlineData("en-US")]
    [InlineData("zh-TW")]
    public void EveryReportIsBalancedHtml(string culture)
    {
        Language(culture);
        // Normal with both tables, a finished scan and error offsets: next check, no-findings text, offsets.
        var full = new PhysicalDiskInfo
        {
            Model = "Full", Serial = "XYZ98765", Kind = DriveKind.SataSsd, BusType = "SATA", DriveLetters = ["C:", "D:"], IsSystemDisk = true,
            AtaSmart = new AtaSmartData { Attributes = [Attr(0x09, raw: 10), Attr(0xC2, threshold: 0, raw: 35)] }, NvmeHealth = Nvme(),
        };
        var scan = Scan(ok: 2000);
        scan.ErrorOffsets.Add(4096);
        // No health data and no scan: the reason line, findings, and the two "not available" paragraphs.
        var empty = new PhysicalDiskInfo { HealthUnavailableReason = "USB" };
        var cancelled = Scan(ok: 3, cancelled: true);

        // Each culture gets three reports: the full Normal one, one with no health data and no
        // scan, and an NVMe Danger one with a cancelled scan. None of them may contain an empty
        // paragraph.
        foreach (var html in new[] { Report(full, scan), Report(empty), Report(NvmeDisk(Nvme(warning: 0b1000)), cancelled) })
        {
            AssertBalanced(html);
            Assert.DoesNotContain("<p></p>", html);
        }
    }
}
