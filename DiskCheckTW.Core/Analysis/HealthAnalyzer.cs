/*
 * Derives a Diagnosis from a disk's ATA SMART data or NVMe health log, plus an optional
 * surface-scan result. Analyze first decides whether usable health data exists, then routes to at
 * most one of the ATA or NVMe analyzers. Those analyzers append findings to a shared list and
 * return readings through out parameters, and the scan analyzer appends to the same list. The
 * overall status comes from the findings' severities unless health data is missing, and the
 * findings are then sorted by severity. The finding codes emitted here are what ActionAdvisor
 * matches on.
 */
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.Core.Analysis;

/// <summary>
/// 健康判定。依 SMART／NVMe 健康資訊與表面掃描結果產生發現項目與整體狀態。
/// </summary>
public static class HealthAnalyzer
{
    /// <summary>
    /// Info findings never raise the status. When health data is missing, status is InsufficientData unless
    /// the scan found error blocks, which still gives Danger.
    /// </summary>
    public static Diagnosis Analyze(PhysicalDiskInfo disk, ScanResult? scan = null)
    {
        var findings = new List<Finding>();
        var ata = disk.AtaSmart;
        var nvme = disk.NvmeHealth;

        int? temp = null;
        ulong? powerOnHours = null;
        ulong? powerCycles = null;
        int? lifeRemainingPercent = null;

        bool haveSmartData = ata is not null || nvme is not null;
        // 屬性清單為空也算資訊不足，
        // 不能報 Normal——那會讓人誤以為硬碟健康。
        bool healthDataMissing = disk.HealthUnavailableReason is not null || !haveSmartData
            || ata is { Attributes.Count: 0 };
        // When data is missing, neither analyzer runs, so temperature, hours, cycles and life stay
        // null in the result.
        if (healthDataMissing)
        {
            findings.Add(Find(FindingSeverity.Info, "HEALTH_UNAVAILABLE",
                S.T("H001"), disk.HealthUnavailableReason is null ? S.T("H002") : S.F("H003", disk.HealthUnavailableReason),
                S.T("H004"), S.T("H005")));
        }
        else if (ata is not null && disk.Kind is DriveKind.Unknown or DriveKind.Hdd or DriveKind.SataSsd)
        {
            // ATA data is analyzed for Unknown, HDD and SATA SSD kinds; NVMe data is analyzed only
            // for NvmeSsd.
            AnalyzeAta(disk, ata, findings, out temp, out powerOnHours, out powerCycles, out lifeRemainingPercent);
        }
        else if (nvme is not null && disk.Kind == DriveKind.NvmeSsd)
        {
            AnalyzeNvme(nvme, findings, out temp, out powerOnHours, out powerCycles, out lifeRemainingPercent);
        }
        else
        {
            // Reached when the available data does not fit the drive kind, such as only ATA data
            // on an NvmeSsd or only NVMe data on an HDD. This case is then treated exactly like
            // missing data.
            healthDataMissing = true;
            findings.Add(Find(FindingSeverity.Info, "HEALTH_FORMAT_MISMATCH",
                S.T("H006"), S.F("H007", disk.Kind),
                S.T("H008"), S.T("H009")));
        }

        // Scan findings are added even when health data is missing, but in that case only error
        // blocks affect the status.
        if (scan is not null) AnalyzeScan(scan, findings);

        // Missing data plus 3 error blocks gives Danger, while missing data plus a slow-block
        // Caution still gives InsufficientData. Otherwise any Danger finding wins over any
        // Caution, and Info findings never count.
        var status = healthDataMissing ? (scan is not null && scan.ErrorBlocks > 0 ? HealthStatus.Danger : HealthStatus.InsufficientData)
            : findings.Any(f => f.Severity == FindingSeverity.Danger) ? HealthStatus.Danger
            : findings.Any(f => f.Severity == FindingSeverity.Caution) ? HealthStatus.Caution
            : HealthStatus.Normal;

        // OrderByDescending is stable, so findings of equal severity keep the order they were
        // added in; the ranking follows the severity enum's numeric values.
        return new Diagnosis
        {
            Status = status,
            StatusText = StatusTextOf(status),
            Summary = SummaryOf(status),
            Findings = findings.OrderByDescending(f => f.Severity).ToList(),
            TemperatureCelsius = temp,
            PowerOnHours = powerOnHours,
            PowerCycles = powerCycles,
            LifeRemainingPercent = lifeRemainingPercent,
        };
    }

    private static void AnalyzeAta(PhysicalDiskInfo disk, AtaSmartData ata, List<Finding> findings, out int? temp, out ulong? powerOnHours, out ulong? powerCycles, out int? lifeRemainingPercent)
    {
        temp = null; powerOnHours = null; powerCycles = null; lifeRemainingPercent = null;

        // Each attribute with a positive threshold whose current value has dropped to or below it
        // adds its own Danger finding; a null or zero threshold is skipped.
        foreach (var attribute in ata.Attributes)
        {
            if (attribute.Threshold is > 0 && attribute.Current <= attribute.Threshold.Value)
            {
                findings.Add(Find(FindingSeverity.Danger, "ATA_THRESHOLD",
                    S.F("H010", attribute.Id),
                    S.F("H011", attribute.Id, attribute.Name, attribute.Current, attribute.Threshold.Value),
                    S.T("H012"), S.T("H013")));
            }
        }

        // Only an explicit true counts; null adds nothing.
        if (ata.SmartReturnStatusFailing == true)
            findings.Add(Find(FindingSeverity.Danger, "ATA_FAILING_NOW",
                S.T("H014"),
                S.T("H015"),
                S.T("H016"), S.T("H017")));

        // Each of these three attributes adds a Caution finding coded ATA_05, ATA_C5 or ATA_C6
        // when present with a nonzero raw value.
        AddRawCount(ata, 0x05, S.T("H018"), findings,
            S.T("H019"), S.T("H020"), S.T("H021"));
        AddRawCount(ata, 0xC5, S.T("H022"), findings,
            S.T("H023"), S.T("H024"), S.T("H025"));
        AddRawCount(ata, 0xC6, S.T("H026"), findings,
            S.T("H027"), S.T("H028"), S.T("H029"));

        var c7 = ata.Get(0xC7);
        // A missing attribute makes the lifted comparison false, so nothing is added; this finding
        // is Info and never raises the status.
        if (c7?.Raw > 0)
            findings.Add(Find(FindingSeverity.Info, "ATA_C7",
                S.F("H030", c7.Raw),
                S.F("H031", c7.Raw), S.T("H032"), S.T("H033")));

        temp = ReadTemperature(ata);
        var tempLimit = disk.Kind == DriveKind.SataSsd ? HealthRules.SsdTempCaution : HealthRules.HddTempCaution;
        // If no temperature was read, temp is null and the comparison is false, so no TEMP_HIGH
        // finding is added.
        if (temp >= tempLimit)
            findings.Add(Find(FindingSeverity.Caution, "TEMP_HIGH",
                S.F("H034", temp), S.F("H035", temp, tempLimit),
                S.T("H036"), S.T("H037")));

        var hours = ata.Get(0x09);
        // Only the low 32 bits of the raw value are kept: a raw value of 0x1_00002710 yields 10000
        // hours. Cycles are masked the same way.
        if (hours is not null) powerOnHours = hours.Raw & 0xFFFFFFFF;

        var cycles = ata.Get(0x0C);
        if (cycles is not null) powerCycles = cycles.Raw & 0xFFFFFFFF;

        // Life remaining is read only for SATA SSDs; HDD and Unknown kinds leave it null.
        if (disk.Kind == DriveKind.SataSsd)
        {
            lifeRemainingPercent = SsdLifeRules.Read(disk, ata);
            if (lifeRemainingPercent is <= HealthRules.SsdLifeCaution)
                findings.Add(Find(FindingSeverity.Caution, "SSD_LIFE_LOW",
                    S.F("H038", lifeRemainingPercent), S.F("H039", lifeRemainingPercent),
                    S.T("H040"), S.T("H041")));
        }
    }

    private static void AnalyzeNvme(NvmeHealthLog log, List<Finding> findings, out int? temp, out ulong? powerOnHours, out ulong? powerCycles, out int? lifeRemainingPercent)
    {
        temp = log.TemperatureCelsius;
        powerOnHours = log.PowerOnHours;
        powerCycles = log.PowerCycles;
        // PercentageUsed can exceed 100, so the result is clamped at zero: 120 used gives 0
        // remaining, and 7 gives 93.
        lifeRemainingPercent = Math.Max(0, 100 - log.PercentageUsed);

        if (log.CriticalWarning != 0)
        {
            var names = new[] { S.T("H042"), S.T("H043"), S.T("H044"), S.T("H045"), S.T("H046") };
            // Bits 0–4 each add a separate Danger finding with their own impact text. For example,
            // 0x21 gives a bit-0 finding plus the unknown-bits finding below.
            for (int bit = 0; bit < names.Length; bit++)
            {
                if ((log.CriticalWarning & (1 << bit)) != 0)
                    findings.Add(Find(FindingSeverity.Danger, "NVME_WARNING",
                        S.F("H047", names[bit]),
                        S.F("H048", log.CriticalWarning, bit, names[bit]),
                        bit switch
                        {
                            0 => S.T("H049"),
                            1 => S.T("H050"),
                            2 => S.T("H051"),
                            3 => S.T("H052"),
                            _ => S.T("H053")
                        },
                        S.T("H054")));
            }
            // Any set bit above bit 4 adds one combined finding rather than one per bit.
            if ((log.CriticalWarning & ~0b11111) != 0)
                findings.Add(Find(FindingSeverity.Danger, "NVME_WARNING_UNKNOWN",
                    S.F("H055", log.CriticalWarning), S.T("H056"),
                    S.T("H057"), S.T("H058")));
        }

        // The test is strictly below the threshold; equal values add nothing.
        if (log.AvailableSpare < log.AvailableSpareThreshold)
            findings.Add(Find(FindingSeverity.Danger, "NVME_SPARE_LOW",
                S.F("H059", log.AvailableSpare, log.AvailableSpareThreshold),
                S.F("H060", log.AvailableSpare, log.AvailableSpareThreshold),
                S.T("H061"), S.T("H062")));

        if (log.MediaErrors > 0)
            findings.Add(Find(FindingSeverity.Danger, "NVME_MEDIA_ERRORS",
                S.F("H063", log.MediaErrors), S.F("H064", log.MediaErrors),
                S.T("H065"), S.T("H066")));

        if (log.PercentageUsed >= HealthRules.NvmeUsedCaution)
            findings.Add(Find(FindingSeverity.Caution, "NVME_USED_HIGH",
                S.F("H067", log.PercentageUsed), S.F("H068", log.PercentageUsed, HealthRules.NvmeUsedCaution),
                S.T("H069"), S.T("H070")));

        // A Kelvin reading of zero yields a null temperature, which never triggers this check.
        if (temp >= HealthRules.NvmeTempCaution)
            findings.Add(Find(FindingSeverity.Caution, "TEMP_HIGH",
                S.F("H071", temp), S.F("H072", temp, HealthRules.NvmeTempCaution),
                S.T("H073"), S.T("H074")));
    }

    private static void AnalyzeScan(ScanResult scan, List<Finding> findings)
    {
        if (scan.ErrorBlocks > 0)
            findings.Add(Find(FindingSeverity.Danger, "SCAN_ERROR",
                S.F("H075", scan.ErrorBlocks),
                S.F("H076", scan.ErrorBlocks),
                S.T("H077"), S.T("H078")));

        // Widening to long before adding keeps the sum of three large int counters from
        // overflowing.
        long total = (long)scan.OkBlocks + scan.SlowBlocks + scan.ErrorBlocks;
        double slowRatio = total > 0 ? (double)scan.SlowBlocks / total : 0;
        // With 970 OK, 30 slow and 0 error blocks, the ratio is 0.03 and is shown as 3 percent. It
        // becomes a Caution only if it is above the HealthRules ratio.
        if (total > 0 && slowRatio > HealthRules.SlowBlockCautionRatio)
            findings.Add(Find(FindingSeverity.Caution, "SCAN_SLOW",
                S.F("H079", slowRatio * 100),
                S.F("H080", total, scan.SlowBlocks, slowRatio * 100),
                S.T("H081"), S.T("H082")));

        if (scan.Cancelled)
            findings.Add(Find(FindingSeverity.Info, "SCAN_INCOMPLETE",
                S.T("H083"), scan.AbortReason is null ? S.T("H084") : S.F("H085", scan.AbortReason),
                S.T("H086"), S.T("H087")));
    }

    private static void AddRawCount(AtaSmartData ata, byte id, string name, List<Finding> findings, string detailFormat, string impact, string advice)
    {
        var attribute = ata.Get(id);
        // An absent attribute or a zero raw count adds nothing.
        if (attribute is null || attribute.Raw == 0) return;
        // The code is the ID as two uppercase hex digits, so 0xC5 becomes ATA_C5. detailFormat
        // receives the raw count as its {0} argument.
        findings.Add(Find(FindingSeverity.Caution, $"ATA_{id:X2}", S.F("H088", name, id, attribute.Raw), string.Format(detailFormat, attribute.Raw), impact, advice));
    }

    private static int? ReadTemperature(AtaSmartData ata)
    {
        // 0xC2 is tried before 0xBE, and the low byte of the raw value is the candidate. A value
        // outside the HealthRules range falls through to the next ID, and if neither fits the
        // result is null.
        foreach (var id in new byte[] { 0xC2, 0xBE })
        {
            var attribute = ata.Get(id);
            if (attribute is null) continue;
            int value = (int)(attribute.Raw & 0xFF);
            if (value is >= HealthRules.TempMin and <= HealthRules.TempMax)
                return value;
        }
        return null;
    }

    private static Finding Find(FindingSeverity severity, string code, string title, string detail, string impact, string advice) =>
        new() { Severity = severity, Code = code, Title = title, Detail = detail, Impact = impact, Advice = advice };

    /// <summary>
    /// Any status other than the three named ones, InsufficientData included, gets the fallback
    /// text; SummaryOf follows the same rule.
    /// </summary>
    private static string StatusTextOf(HealthStatus status) => status switch
    {
        HealthStatus.Normal => S.T("H089"),
        HealthStatus.Caution => S.T("H090"),
        HealthStatus.Danger => S.T("H091"),
        _ => S.T("H092")
    };

    private static string SummaryOf(HealthStatus status) => status switch
    {
        HealthStatus.Normal => S.T("H093"),
        HealthStatus.Caution => S.T("H094"),
        HealthStatus.Danger => S.T("H095"),
        _ => S.T("H096")
    };
}
