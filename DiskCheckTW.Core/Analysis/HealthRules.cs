/*
 * Named thresholds for health verdicts and recommended actions, kept as compile-time constants so
 * that every rule compares against the same numbers; the classes hold no logic.
 */
namespace DiskCheckTW.Core.Analysis;

public static class HealthRules
{
    public const int HddTempCaution = 55;
    public const int SsdTempCaution = 70;
    public const int NvmeTempCaution = 70;
    public const int NvmeUsedCaution = 90;
    public const int SsdLifeCaution = 10;
    public const double SlowBlockCautionRatio = 0.01;
    public const int TempMin = 1;
    public const int TempMax = 119;
}

public static class ActionRules
{
    public const int FullCheckIntervalMonths = 3;
    public const int HddOldHours = 35_000;
    public const int SsdLifePlanSoon = 30;
    public const int SsdLifeReplaceSoon = 10;
}
