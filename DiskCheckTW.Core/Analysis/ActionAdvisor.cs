/*
 * Turns a finished Diagnosis into an ActionPlan. Build dispatches on the status to one plan
 * builder, and that builder assembles an ordered list of steps: fixed texts first, then
 * conditional steps chosen from disk traits, finding codes and the optional scan result. The
 * finding codes tested here (TEMP_HIGH, ATA_05/C5/C6, ATA_C7) are the ones HealthAnalyzer emits,
 * so renaming a code there silently drops the matching step here. Each builder sets its own
 * urgency level.
 */
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.Core.Analysis;

/// <summary>
/// 「健康判斷過後該怎麼做」的建議產生器。
///
/// 與 <see cref="HealthAnalyzer"/> 分開放的理由：那邊只陳述事實（看診），這邊才下行動結論
/// （開藥）。規則依 <see cref="HealthAnalyzer"/> 的判定狀態與發現代碼決定要給哪些步驟。
/// </summary>
public static class ActionAdvisor
{
    public static ActionPlan Build(PhysicalDiskInfo disk, Diagnosis diagnosis, ScanResult? scan = null)
    {
        // Any status outside these three, InsufficientData included, gets the insufficient-data plan.
        return diagnosis.Status switch
        {
            HealthStatus.Danger => Danger(disk, diagnosis, scan),
            HealthStatus.Caution => Caution(disk, diagnosis, scan),
            HealthStatus.Normal => Normal(disk, diagnosis, scan),
            _ => InsufficientData(disk, diagnosis, scan)
        };
    }

    private static ActionPlan Danger(PhysicalDiskInfo disk, Diagnosis diagnosis, ScanResult? scan)
    {
        // The three base steps always come first; the third appends an extra sentence only for an
        // HDD that is also the system disk.
        var steps = new List<ActionStep>
        {
            Step(S.T("A001"),
                S.F("A002", Letters(disk))),
            Step(S.T("A003"),
                S.T("A004")),
            Step(S.T("A005"),
                S.F("A006", CapacityAdvice(disk)) +
                (disk.Kind == DriveKind.Hdd && disk.IsSystemDisk
                    ? S.T("A007") : "")),
        };
        if (disk.IsSystemDisk)
            steps.Add(Step(S.T("A008"),
                S.T("A009")));
        if (scan is { ErrorBlocks: > 0 })
            steps.Add(Step(S.T("A010"),
                S.F("A011", scan.ErrorBlocks)));
        // Bit 3 of CriticalWarning is read-only in the NvmeHealthLog flag list. Its step goes to
        // index 0, ahead of every other step, because the Insert runs after all the Adds.
        if (disk.NvmeHealth is { } nvme && (nvme.CriticalWarning & 0b1000) != 0)
            steps.Insert(0, Step(S.T("A012"),
                S.T("A013")));
        return Plan(ActionUrgency.Immediate, S.T("A014"),
            S.T("A015"), steps);
    }

    private static ActionPlan Caution(PhysicalDiskInfo disk, Diagnosis diagnosis, ScanResult? scan)
    {
        // The conditional steps follow this first step in a fixed order. A null
        // LifeRemainingPercent fails the <= pattern, so only the NVMe PercentageUsed test can add
        // the wear step then. The reallocation step needs Caution severity, which HealthAnalyzer's
        // raw-count findings always carry.
        var steps = new List<ActionStep> { Step(S.T("A016"),
            S.F("A017", Letters(disk))) };

        // Temperature
        if (HasFinding(diagnosis, f => f.Code == "TEMP_HIGH"))
            steps.Add(Step(S.T("A018"),
                S.T("A019")));

        // SSD wear
        if (diagnosis.LifeRemainingPercent is <= ActionRules.SsdLifeReplaceSoon || disk.NvmeHealth is { PercentageUsed: >= HealthRules.NvmeUsedCaution })
            steps.Add(Step(S.T("A020"),
                S.T("A021")));

        // Reallocated sectors
        if (HasFinding(diagnosis, f => f.Severity == FindingSeverity.Caution &&
                                      (f.Code is "ATA_05" or "ATA_C5" or "ATA_C6")))
            steps.Add(Step(S.T("A022"),
                S.F("A023", CapacityAdvice(disk))));

        // Always the last step of a Caution plan, whatever was added before it.
        steps.Add(Step(S.T("A024"),
            S.T("A025")));
        return Plan(ActionUrgency.Soon, S.T("A026"),
            S.T("A027"), steps);
    }

    private static ActionPlan Normal(PhysicalDiskInfo disk, Diagnosis diagnosis, ScanResult? scan)
    {
        // The SSD-life check further down uses `and var remaining` to bind the non-null value for
        // formatting; a null life value skips that step.
        var steps = new List<ActionStep>
        {
            Step(S.T("A028"),
                S.T("A029")),
            Step(S.T("A030"),
                S.F("A031", ActionRules.FullCheckIntervalMonths)),
        };

        // UltraDMA CRC 錯誤：資料本身未受損，但表示傳輸路徑出問題，列為需關注
        if (HasFinding(diagnosis, f => f.Severity == FindingSeverity.Info && f.Code == "ATA_C7"))
            steps.Add(Step(S.T("A032"),
                S.T("A033")));

        // HDD high power-on hours — age alone is not a verdict
        if (disk.Kind == DriveKind.Hdd && diagnosis.PowerOnHours is >= ActionRules.HddOldHours)
            steps.Add(Step(S.T("A034"),
                S.T("A035")));

        // SSD life remaining at or below 30% — informational step only
        if (diagnosis.LifeRemainingPercent is <= ActionRules.SsdLifePlanSoon and var remaining)
            steps.Add(Step(S.T("A036"),
                S.F("A037", remaining)));

        if (scan is { Cancelled: true })
            steps.Add(Step(S.T("A038"),
                S.T("A039")));

        return Plan(ActionUrgency.Routine, S.T("A040"),
            S.T("A041"), steps);
    }

    private static ActionPlan InsufficientData(PhysicalDiskInfo disk, Diagnosis diagnosis, ScanResult? scan)
    {
        var steps = new List<ActionStep> { Step(S.T("A042"),
            S.T("A043")) };
        // BusType is matched as exact, case-sensitive strings; any other bus adds neither step.
        if (disk.BusType is "USB")
            steps.Add(Step(S.T("A044"),
                S.T("A045")));
        else if (disk.BusType is "RAID")
            steps.Add(Step(S.T("A046"),
                S.T("A047")));
        steps.Add(Step(S.T("A048"),
            S.T("A049")));
        // Only a scan that ran to completion with zero error blocks adds this step; a null scan
        // does not.
        if (scan is { ErrorBlocks: 0, Cancelled: false })
            steps.Add(Step(S.T("A050"),
                S.T("A051")));
        return Plan(ActionUrgency.CheckSetup, S.T("A052"),
            S.T("A053"), steps);
    }

    // ------------------------------------------------------------------ helpers
    private static string Letters(PhysicalDiskInfo disk) =>
        disk.DriveLetters.Count > 0 ? string.Join(S.ListSep, disk.DriveLetters)
            : S.T("A054");

    /// <summary>
    /// Candidate replacement sizes in decimal GB, in ascending order; CapacityAdvice relies on this
    /// order to return the smallest size that fits.
    /// </summary>
    private static readonly int[] NewDiskSizesGb =
    { 120, 240, 256, 480, 500, 512, 960, 1000, 2000, 4000, 8000, 12000, 16000, 20000 };

    /// <summary>
    /// Picks the first size at least as large as the disk in decimal GB. For example,
    /// 500,107,862,016 bytes is 500.1 GB, which skips 500 and returns 512. A disk above 20000 GB
    /// falls through and reports its own size, and zero bytes gives the fixed unknown-size text.
    /// </summary>
    private static string CapacityAdvice(PhysicalDiskInfo disk)
    {
        if (disk.SizeBytes == 0) return S.T("A055");
        double gigs = disk.SizeBytes / 1e9;
        foreach (int size in NewDiskSizesGb)
        {
            if (size >= gigs)
                return S.F("A056", size);
        }
        return S.F("A057", gigs);
    }

    private static bool HasFinding(Diagnosis diagnosis, Func<Finding, bool> match) =>
        diagnosis.Findings.Any(match);

    private static ActionStep Step(string title, string detail) =>
        new() { Title = title, Detail = detail };

    private static ActionPlan Plan(ActionUrgency urgency, string urgencyText, string headline, List<ActionStep> steps) =>
        new() { Urgency = urgency, UrgencyText = urgencyText, Headline = headline, Steps = steps };
}
