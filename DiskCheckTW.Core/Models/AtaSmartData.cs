/*
 * Holds one drive's ATA SMART attributes; Get returns the first attribute with the given ID, or
 * null.
 */
using System.Collections.Generic;
using System.Linq;

namespace DiskCheckTW.Core.Models;

public sealed class AtaSmartData
{
    public required IReadOnlyList<SmartAttribute> Attributes { get; init; } = [];

    public string? VendorProfile { get; init; }

    public bool? SmartReturnStatusFailing { get; init; }

    public SmartAttribute? Get(byte id) => Attributes.FirstOrDefault(a => a.Id == id);
}
