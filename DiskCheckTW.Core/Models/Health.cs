/*
 * Enumerations shared across the models for health verdicts, finding severities, action urgencies,
 * scan modes, drive kinds and per-block test results, with BlockState backed by a byte.
 */
namespace DiskCheckTW.Core.Models;

public enum HealthStatus
{
    Normal,
    Caution,
    Danger,
    InsufficientData,
}

public enum FindingSeverity
{
    Info,
    Caution,
    Danger,
}

public enum ActionUrgency
{
    Immediate,
    Soon,
    Routine,
    CheckSetup,
}

public enum ScanMode { QuickSample, Full }

public enum DriveKind { Unknown, Hdd, SataSsd, NvmeSsd }

public enum BlockState : byte { Untested, Ok, Slow, Error }
