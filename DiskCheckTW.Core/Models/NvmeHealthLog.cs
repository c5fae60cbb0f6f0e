/*
 * Holds the fields of an NVMe health log as read from the drive; only the Celsius temperature is
 * derived.
 */
namespace DiskCheckTW.Core.Models;

public sealed class NvmeHealthLog
{
    /// <summary>Critical Warning 旗標：bit0 備用空間不足、bit1 溫度超標、bit2 可靠度降低、bit3 唯讀、bit4 揮發記憶體備援故障。</summary>
    public required byte CriticalWarning { get; init; }

    /// <summary>單位：K（克氏溫度）。</summary>
    public required int TemperatureKelvin { get; init; }

    public required byte AvailableSpare { get; init; }
    public required byte AvailableSpareThreshold { get; init; }

    public required byte PercentageUsed { get; init; }

    public required ulong DataUnitsRead { get; init; }
    public required ulong DataUnitsWritten { get; init; }
    public required ulong PowerCycles { get; init; }
    public required ulong PowerOnHours { get; init; }
    public required ulong UnsafeShutdowns { get; init; }
    public required ulong MediaErrors { get; init; }
    public required ulong ErrorLogEntries { get; init; }

    /// <summary>
    /// Uses an integer offset of 273, so 318 K gives 45 °C; a zero or negative Kelvin value means
    /// no reading and yields null.
    /// </summary>
    public int? TemperatureCelsius => TemperatureKelvin > 0 ? TemperatureKelvin - 273 : null;
}
