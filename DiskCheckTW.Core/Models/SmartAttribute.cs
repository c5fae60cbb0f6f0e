namespace DiskCheckTW.Core.Models;

/// <summary>One ATA SMART attribute entry.</summary>
public sealed class SmartAttribute
{
    /// <summary>
    /// Printed in the report as two hex digits.
    /// </summary>
    public byte Id { get; init; }
    /// <summary>Attribute status flags (bit 0 = prefailure).</summary>
    public ushort Flags { get; init; }
    public byte Current { get; init; }
    public byte Worst { get; init; }
    /// <summary>
    /// Null when no threshold is present; the report then shows a dash.
    /// </summary>
    public byte? Threshold { get; init; }
    public ulong Raw { get; init; }

    public string Name { get; init; } = "";

    /// <summary>Prefailure: breaching the threshold means the drive itself predicts failure.</summary>
    public bool IsPrefail => (Flags & 0x0001) != 0;
}
