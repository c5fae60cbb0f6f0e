/*
 * Builds one standalone HTML page for a single physical disk from its identity data, a diagnosis,
 * an optional surface scan and report metadata. GenerateHtml writes fixed sections in order into
 * one StringBuilder, and each Append helper adds its own heading and table rows. Labels and fixed
 * fragments come from S.T and S.F, while drive-reported and other dynamic text passes through Text
 * or HtmlEncode before it reaches the markup. Numbers and dates use the invariant culture, so only
 * labels change with the UI language.
 */
using System.Globalization;
using System.Net;
using System.Text;
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.Core.Reporting;

/// <summary>
/// Generates a self-contained HTML report. All dynamic text is HTML-encoded;
/// serial numbers are masked by default (first 4 characters plus asterisks).
/// The HTML is print-tuned for browser PDF output via @media print and carries
/// no scripts, remote resources, or external stylesheets.
/// </summary>
public static class ReportGenerator
{
    /// <summary>
    /// The invariant culture keeps digits, decimal points and date fields the same in every
    /// language, so 1.5 never becomes 1,5.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Sizes use decimal gigabytes, so 500,107,862,016 bytes prints as 500.1 GB.
    /// </summary>
    private const double BytesPerGb = 1_000_000_000.0;
    /// <summary>
    /// One NVMe data unit counts 1,000 sectors of 512 bytes, so the health log's read and written
    /// counters convert through this factor.
    /// </summary>
    private const double BytesPerDataUnit = 512_000.0;
    /// <summary>
    /// At most this many scan error offsets are listed; any further offsets are left off the page.
    /// </summary>
    private const int MaxErrorOffsets = 50;

    /// <summary>
    /// This is a property rather than a field, so it is looked up on each use and follows the
    /// current UI language.
    /// </summary>
    private static string Unknown => S.T("R001");

    /// <summary>
    /// Class names here must match the strings built by StatusClass, SeverityClass and
    /// AppendActions. Each action-* class only sets --action-color, which both the left border and
    /// the urgency badge read.
    /// </summary>
    private const string Styles = """
        body{font-family:'Segoe UI','Microsoft JhengHei',sans-serif;margin:24px;background:#fff;color:#1f2328;font-size:14px;line-height:1.6}
        h1{font-size:24px;margin:0 0 12px}
        h2{font-size:18px;margin:22px 0 6px;border-bottom:2px solid #d0d7de;padding-bottom:4px}
        h3{font-size:15px;margin:14px 0 4px}
        p{margin:4px 0}
        .meta{color:#57606a}
        table{border-collapse:collapse;width:100%;margin:6px 0}
        th,td{border:1px solid #d0d7de;padding:5px 8px;text-align:left;vertical-align:top}
        th{background:#f6f8fa;width:170px;font-weight:600}
        .status{font-size:28px;font-weight:700;margin:8px 0}
        .status-normal{color:#1a7f37}
        .status-caution{color:#b08800}
        .status-danger{color:#cf222e}
        .status-unknown{color:#6e7781}
        .finding{border:1px solid #d0d7de;border-left:4px solid #6e7781;padding:6px 10px;margin:8px 0}
        .finding-caution{border-left-color:#b08800}
        .finding-danger{border-left-color:#cf222e}
        .finding-title{font-weight:700}
        .footer{margin-top:24px;border-top:1px solid #d0d7de;padding-top:8px;color:#57606a}
        .action{--action-color:#6e7781;border:1px solid #d0d7de;border-left:5px solid var(--action-color);padding:8px 16px;margin:18px 0;page-break-inside:avoid}
        .action-immediate{--action-color:#cf222e}
        .action-soon{--action-color:#b08800}
        .action-routine{--action-color:#1a7f37}
        .action-checksetup{--action-color:#6e7781}
        .action h2{border:0;margin:0 0 8px;padding:0}
        .action-urgency{display:inline-block;background:var(--action-color);color:white;font-weight:700;padding:2px 8px;border-radius:3px}
        .action-soon .action-urgency{color:#111}
        .action-headline{font-size:18px;font-weight:700;margin:10px 0}
        .action ol{padding-left:24px;margin:8px 0}.action li{margin:8px 0}.next-check{font-weight:700;margin-top:12px}
        @media print{
            body{margin:0;font-size:11px}
            h2{page-break-after:avoid}
            table,.finding,.action{page-break-inside:avoid}
        }
        """;

    /// <summary>
    /// Throws for a null disk, diagnosis or context. A null scan is allowed and produces the
    /// no-scan note in the scan section.
    /// </summary>
    public static string GenerateHtml(PhysicalDiskInfo disk, Diagnosis diagnosis, ScanResult? scan, ReportContext context)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(diagnosis);
        ArgumentNullException.ThrowIfNull(context);

        var sb = new StringBuilder();
        // lang follows the UI language, not the system culture.
        sb.Append("<!DOCTYPE html>\n")
          .Append($"<html lang=\"{(S.Language.Name == "zh-TW" ? "zh-Hant" : "en")}\">\n<head>\n")
          .Append("<meta charset=\"utf-8\">")
          .Append('\n')
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
          .Append(S.T("R002"))
          .Append("<style>\n").Append(Styles).Append("</style>\n</head>\n<body>\n");

        // Sections appear on the page in this order. The action plan is built here from the same
        // disk, diagnosis and scan that the other sections show.
        AppendHeader(sb, context);
        AppendDisk(sb, disk, context);
        AppendHealth(sb, diagnosis, disk);
        AppendActions(sb, ActionAdvisor.Build(disk, diagnosis, scan), context.GeneratedAt);
        AppendFindings(sb, diagnosis);
        AppendSmart(sb, disk);
        AppendScan(sb, scan);

        // The text appended after OfficialSite closes a quoted attribute and then an anchor
        // element, so the fragment before it has to leave both open.
        sb.Append(S.T("R003"))
          .Append(S.T("R004"))
          .Append(OfficialLinks.OfficialSite).Append("\">vendor.example/diskcheck-tw/</a></p>\n")
          .Append("</body>\n</html>\n");

        return sb.ToString();
    }

    /// <summary>
    /// Keeps the first four characters and stars the rest, so ABCD1234 becomes ABCD****. A serial
    /// of four or fewer characters is starred completely, so AB12 becomes ****, and a blank serial
    /// gives the localized unknown text.
    /// </summary>
    public static string MaskSerial(string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return Unknown;
        }

        if (serial.Length <= 4)
        {
            return new string('*', serial.Length);
        }

        return serial[..4] + new string('*', serial.Length - 4);
    }

    private static void AppendHeader(StringBuilder sb, ReportContext context)
    {
        sb.Append(S.T("R005"));
        // GeneratedAt is printed as given, with no time zone conversion or offset.
        Meta(sb, S.T("R006"), Text(context.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", Inv)));
        Meta(sb, S.T("R007"), Text(context.OsDescription));
        Meta(sb, S.T("R008"), Text(context.AppVersion));
    }

    private static void AppendDisk(StringBuilder sb, PhysicalDiskInfo disk, ReportContext context)
    {
        sb.Append(S.T("R009"));
        Row(sb, S.T("R010"), Text(disk.Model));
        Row(sb, S.T("R011"), Text(disk.Vendor));
        // Shows rounded GB followed by the exact byte count in localized parentheses, e.g. 500.1
        // GB (500,107,862,016 bytes) in English.
        Row(sb, S.T("R012"), (disk.SizeBytes / BytesPerGb).ToString("0.0", Inv) + " GB" + S.Paren($"{disk.SizeBytes.ToString("N0", Inv)} bytes"));
        Row(sb, S.T("R013"), KindLabel(disk.Kind));
        // A bus type of "Unknown" is replaced with the same localized label that KindLabel uses
        // for an unrecognized drive kind.
        Row(sb, S.T("R014"), disk.BusType == "Unknown" ? S.T("R075") : Text(disk.BusType));
        // With MaskSerial off the serial appears in full; either way Text HTML-encodes it.
        Row(sb, S.T("R015"), context.MaskSerial ? Text(MaskSerial(disk.Serial)) : Text(disk.Serial));
        Row(sb, S.T("R016"), Text(disk.Firmware));
        // An empty letter list gets its own label; otherwise the letters are joined with the
        // language's list separator.
        Row(sb, S.T("R017"), disk.DriveLetters.Count == 0 ? S.T("R018") : Text(string.Join(S.ListSep, disk.DriveLetters)));
        Row(sb, S.T("R019"), disk.IsSystemDisk ? S.T("R020") : S.T("R021"));
        sb.Append("</table>\n");
    }

    private static void AppendHealth(StringBuilder sb, Diagnosis diagnosis, PhysicalDiskInfo disk)
    {
        sb.Append(S.T("R022"));
        // StatusClass picks the colour; any status other than Normal, Caution or Danger is shown
        // grey as status-unknown.
        sb.Append($"<p class=\"status {StatusClass(diagnosis.Status)}\">{Text(diagnosis.StatusText)}</p>\n");
        sb.Append($"<p>{Text(diagnosis.Summary)}</p>\n");

        sb.Append("<table>\n");
        // Each missing reading shows the localized unknown text instead of an empty cell.
        Row(sb, S.T("R023"), diagnosis.TemperatureCelsius is { } temp ? $"{temp} °C" : Unknown);
        Row(sb, S.T("R024"), diagnosis.PowerOnHours is { } hours ? S.F("R025", hours.ToString(Inv)) : Unknown);
        Row(sb, S.T("R026"), diagnosis.PowerCycles is { } cycles ? cycles.ToString(Inv) : Unknown);
        Row(sb, S.T("R027"), diagnosis.LifeRemainingPercent is { } life ? $"{life} %" : Unknown);
        sb.Append("</table>\n");

        if (!string.IsNullOrWhiteSpace(disk.HealthUnavailableReason))
        {
            sb.Append($"{S.T("R028")}{Text(disk.HealthUnavailableReason)}</p>\n");
        }
    }

    private static void AppendFindings(StringBuilder sb, Diagnosis diagnosis)
    {
        sb.Append(S.T("R029"));
        // With no findings, a single localized note replaces the list and the method returns.
        if (diagnosis.Findings.Count == 0)
        {
            sb.Append(S.T("R030"));
            return;
        }

        foreach (var f in diagnosis.Findings)
        {
            sb.Append($"<div class=\"finding {SeverityClass(f.Severity)}\">\n")
              .Append($"<p class=\"finding-title\">{Text(f.Title)}</p>\n")
              .Append($"{S.T("R031")}{Text(f.Detail)}</p>\n")
              .Append($"{S.T("R032")}{Text(f.Impact)}</p>\n")
              .Append($"{S.T("R033")}{Text(f.Advice)}</p>\n")
              .Append("</div>\n");
        }
    }

    private static void AppendActions(StringBuilder sb, ActionPlan plan, DateTime generatedAt)
    {
        // Any urgency other than Immediate, Soon or Routine falls back to the grey check-setup
        // style.
        var cssClass = plan.Urgency switch
        {
            ActionUrgency.Immediate => "action-immediate",
            ActionUrgency.Soon => "action-soon",
            ActionUrgency.Routine => "action-routine",
            _ => "action-checksetup"
        };
        // Plan text is encoded directly rather than through Text, so an empty headline or step
        // stays empty instead of reading unknown.
        sb.Append($"<section class=\"action {cssClass}\">\n")
          .Append($"{S.T("R034")}<p class=\"action-urgency\">{WebUtility.HtmlEncode(plan.UrgencyText)}</p>\n")
          .Append($"<p class=\"action-headline\">{WebUtility.HtmlEncode(plan.Headline)}</p>\n<ol>\n");
        foreach (var step in plan.Steps)
        {
            sb.Append($"<li><strong>{WebUtility.HtmlEncode(step.Title)}</strong><br>{WebUtility.HtmlEncode(step.Detail)}</li>\n");
        }
        sb.Append("</ol>\n");
        // Only a routine plan states a next check date, which is GeneratedAt plus
        // ActionRules.FullCheckIntervalMonths. AddMonths clamps to the month end, so 31 January
        // plus one month gives 28 or 29 February.
        if (plan.Urgency == ActionUrgency.Routine)
        {
            sb.Append($"{S.T("R035")}{generatedAt.AddMonths(ActionRules.FullCheckIntervalMonths).ToString("yyyy-MM-dd", Inv)}</p>\n");
        }
        sb.Append("</section>\n");
    }

    private static void AppendSmart(StringBuilder sb, PhysicalDiskInfo disk)
    {
        sb.Append(S.T("R036"));

        // With neither ATA nor NVMe data, a note replaces the tables; when both exist, both tables
        // are written, ATA first.
        if (disk.AtaSmart == null && disk.NvmeHealth == null)
        {
            sb.Append(S.T("R037"));
            return;
        }

        if (disk.AtaSmart is { } ata)
        {
            sb.Append($"<h3>ATA SMART</h3>\n<table>\n{S.T("R038")}");
            foreach (var attr in ata.Attributes)
            {
                // Attribute IDs print as two-digit hex, so 194 becomes C2, and a missing threshold
                // prints as a dash.
                sb.Append("<tr>")
                    .Append($"<td>{attr.Id.ToString("X2", Inv)}</td>")
                    .Append($"<td>{Text(attr.Name)}</td>")
                    .Append($"<td>{attr.Current.ToString(Inv)}</td>")
                    .Append($"<td>{attr.Worst.ToString(Inv)}</td>")
                    .Append($"<td>{(attr.Threshold?.ToString(Inv) ?? "—")}</td>")
                    .Append($"<td>{attr.Raw.ToString(Inv)}</td>")
                    .Append("</tr>\n");
            }

            sb.Append("</table>\n");
        }

        if (disk.NvmeHealth is { } nvme)
        {
            sb.Append(S.T("R039"));
            // The critical warning is shown as a two-digit hex value, e.g. 0x00 when no bits are
            // set.
            Row(sb, S.T("R040"), $"0x{nvme.CriticalWarning:X2}");
            Row(sb, S.T("R041"), nvme.TemperatureCelsius is { } temp ? $"{temp} °C" : Unknown);
            Row(sb, S.T("R042"), $"{nvme.AvailableSpare} %");
            Row(sb, S.T("R043"), $"{nvme.AvailableSpareThreshold} %");
            Row(sb, S.T("R044"), $"{nvme.PercentageUsed} %");
            Row(sb, S.T("R045"), nvme.MediaErrors.ToString(Inv));
            Row(sb, S.T("R046"), nvme.ErrorLogEntries.ToString(Inv));
            Row(sb, S.T("R047"), S.F("R048", nvme.PowerOnHours.ToString(Inv)));
            Row(sb, S.T("R049"), nvme.PowerCycles.ToString(Inv));
            Row(sb, S.T("R050"), nvme.UnsafeShutdowns.ToString(Inv));
            // Data unit counters go through DataUnitLabel to become decimal GB.
            Row(sb, S.T("R051"), DataUnitLabel(nvme.DataUnitsRead));
            Row(sb, S.T("R052"), DataUnitLabel(nvme.DataUnitsWritten));
            sb.Append("</table>\n");
        }
    }

    private static void AppendScan(StringBuilder sb, ScanResult? scan)
    {
        sb.Append(S.T("R053"));
        if (scan == null)
        {
            sb.Append(S.T("R054"));
            return;
        }

        sb.Append("<table>\n");
        // Any mode other than Full gets the second label.
        Row(sb, S.T("R055"), scan.Mode == ScanMode.Full ? S.T("R056") : S.T("R057"));
        Row(sb, S.T("R058"), Text(scan.StartedAt.ToString("yyyy-MM-dd HH:mm:ss", Inv)));
        Row(sb, S.T("R059"), ElapsedLabel(scan.Elapsed));
        Row(sb, S.T("R060"), (scan.BytesScanned / BytesPerGb).ToString("0.0", Inv) + " GB");
        Row(sb, S.T("R061"), scan.BlocksTotal.ToString(Inv));
        Row(sb, S.T("R062"), scan.OkBlocks.ToString(Inv));
        Row(sb, S.T("R063"), scan.SlowBlocks.ToString(Inv));
        Row(sb, S.T("R064"), scan.ErrorBlocks.ToString(Inv));
        Row(sb, S.T("R065"), scan.AvgLatencyMs.ToString("0.0", Inv) + " ms");
        Row(sb, S.T("R066"), scan.MaxLatencyMs.ToString("0.0", Inv) + " ms");
        Row(sb, S.T("R067"), scan.Cancelled ? S.T("R068") : S.T("R069"));
        // A cancelled scan with no reason gets its own label; otherwise Text shows the reason, or
        // unknown when it is null.
        Row(sb, S.T("R070"), scan.Cancelled && scan.AbortReason == null ? S.T("R071") : Text(scan.AbortReason));
        sb.Append("</table>\n");

        if (scan.ErrorOffsets.Count > 0)
        {
            // Only the first MaxErrorOffsets offsets are listed, joined with the list separator,
            // and the heading states that limit.
            var shown = scan.ErrorOffsets.Take(MaxErrorOffsets);
            sb.Append($"{S.T("R072")}{MaxErrorOffsets.ToString(Inv)}{S.T("R073")}{Text(string.Join(S.ListSep, shown))}</p>\n");
        }
    }

    /// <summary>
    /// Label and value are inserted as given, so callers must encode dynamic values first, either
    /// through Text or by building them from numbers.
    /// </summary>
    private static void Row(StringBuilder sb, string label, string value)
    {
        sb.Append($"<tr><th>{label}</th><td>{value}</td></tr>\n");
    }

    /// <summary>
    /// Writes one metadata paragraph with the localized colon between label and value; like Row, it
    /// does no encoding.
    /// </summary>
    private static void Meta(StringBuilder sb, string label, string value)
    {
        sb.Append($"<p class=\"meta\">{label}{S.Colon}{value}</p>\n");
    }

    /// <summary>
    /// Blank or null values become the localized unknown text, which is not itself encoded;
    /// anything else is HTML-encoded.
    /// </summary>
    private static string Text(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Unknown : WebUtility.HtmlEncode(value);

    /// <summary>
    /// The multiplication is done in double, so large counters do not wrap: 2,000,000 units is
    /// 1,024,000,000,000 bytes and prints as 1024.0 GB.
    /// </summary>
    private static string DataUnitLabel(ulong units)
    {
        return (units * BytesPerDataUnit / BytesPerGb).ToString("0.0", Inv) + " GB";
    }

    private static string ElapsedLabel(TimeSpan t)
    {
        // Negative durations clamp to zero.
        if (t < TimeSpan.Zero)
        {
            t = TimeSpan.Zero;
        }

        // Hours come from TotalHours, so runs longer than a day are not cut short: 26 h 30 min 5 s
        // prints as 26:30:05.
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>
    /// Any other kind shares the same unknown label (R075) that the bus type row uses.
    /// </summary>
    private static string KindLabel(DriveKind kind) =>
        kind switch
        {
            DriveKind.Hdd => S.T("R074"),
            DriveKind.SataSsd => "SATA SSD",
            DriveKind.NvmeSsd => "NVMe SSD",
            _ => S.T("R075")
        };

    private static string StatusClass(HealthStatus status) =>
        status switch
        {
            HealthStatus.Normal => "status-normal",
            HealthStatus.Caution => "status-caution",
            HealthStatus.Danger => "status-danger",
            _ => "status-unknown"
        };

    /// <summary>
    /// Other severities get finding-info, which Styles does not define, so those boxes keep the
    /// grey left border of .finding.
    /// </summary>
    private static string SeverityClass(FindingSeverity severity) =>
        severity switch
        {
            FindingSeverity.Caution => "finding-caution",
            FindingSeverity.Danger => "finding-danger",
            _ => "finding-info"
        };
}
