/*
 * Reads a remaining-life percentage for an SSD from whichever vendor SMART attribute its profile
 * uses. The profile comes from the parsed data when it is set and from SmartProfiles.Detect
 * otherwise. Each profile reads either the Current value or part of the Raw value of one
 * attribute, uses -1 to mark a missing attribute, and only results from 0 to 100 are returned.
 */
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.Core.Analysis;

/// <summary>Vendor-rule life estimates are intentionally 0–100; other values are not life percentages.</summary>
public static class SsdLifeRules
{
    public static int? Read(PhysicalDiskInfo disk, AtaSmartData ata)
    {
        string? profile = ata.VendorProfile ?? SmartProfiles.Detect(disk, ata.Attributes);
        int value = profile switch
        {
            "SmartWdc" or "SmartSanDiskGb" => ata.Get(230) is { } wear ? 100 - (int)((wear.Raw >> 8) & 0xFF) : -1,
            "SmartSanDisk" => ata.Get(230) is { } sanDiskWear ? 100 - (int)(sanDiskWear.Raw & 0xFFFF) / 100 : -1,
            "SmartSanDiskLenovo" or "SmartSanDiskDell" => ata.Get(230)?.Current ?? -1,
            "SmartSanDiskLenovoHelenVenus" => ata.Get(233)?.Current ?? -1,
            "SmartSanDiskHp" or "SmartSanDiskHpVenus" => ata.Get(201)?.Current ?? -1,
            "SmartSanDiskCloud" => ata.Get(245)?.Current ?? -1,
            "SmartSamsung" => ata.Get(177)?.Current is { } samsung and >= 0 ? samsung :
                IsSamsungEnterprise(disk.Model) ? ata.Get(233)?.Current ?? -1 : -1,
            "SmartIntelDc" or "SmartMicron" or "SmartMicronMU03" or "SmartSiliconMotionCVC" => ata.Get(202)?.Current ?? -1,
            "SmartOcz" or "SmartOczVector" or "SmartIntel" => ata.Get(233)?.Current ?? -1,
            "SmartKingstonKC600" => ata.Get(169)?.Current ?? -1,
            "SmartSiliconMotion" => ata.Get(169) is { } predicted ? (int)(predicted.Raw & 0xFF) : -1,
            "SmartApacer" => ata.Get(231) is { } apacer ? (int)(apacer.Raw & 0xFF) : -1,
            "SmartKingstonSA400" => ata.Get(231) is { } kingston ? (disk.Firmware?.StartsWith(
                "03070009", StringComparison.OrdinalIgnoreCase) == true ? kingston.Current : (int)(kingston.Raw & 0xFF)) : -1,
            "SmartPhison" => ata.Get(231) is { } phison ? (disk.Model.StartsWith(
                "aigo PSSD P6", StringComparison.OrdinalIgnoreCase) ? phison.Current : (int)(phison.Raw & 0xFF)) : -1,
            "SmartPlextor" => ata.Get(232)?.Current ?? -1,
            "SmartIndilinx" => ata.Get(209)?.Current ?? -1,
            "SmartScy" or "SmartSsd" or "SmartSandForce" or "SmartCorsair" or "SmartRealtek" or
            "SmartSeagate" or "SmartKingstonDC500" or "SmartKingstonSuv" or "SmartJMicron60x" or
            "SmartJMicron61x" or "SmartJMicron66x" or "SmartSsstc" or "SmartKingston" or
            "SmartMaxiotek" or "SmartRecadata" or "SmartYmtc" or "SmartAdataIndustrial" => ata.Get(231)?.Current ?? -1,
            "SmartToshiba" or "SmartKioxia" => (ata.Get(173)?.Current ?? 0) - 100,
            _ => -1,
        };
        // Any value outside 0 to 100, including the -1 sentinel, becomes null.
        return value is >= 0 and <= 100 ? value : null;
    }

    private static bool IsSamsungEnterprise(string model) => new[] { "SM863", "PM863", "SM883", "PM883", "SM843T",
        "PM853T", "MZ7KM", "MZ7KH", "MZ7LM", "MZ7LH" }.Any(part => model.Contains(part, StringComparison.OrdinalIgnoreCase));
}
