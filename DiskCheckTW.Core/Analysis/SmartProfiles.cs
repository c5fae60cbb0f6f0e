/*
 * Maps a disk to a vendor SMART profile string, and maps a profile plus an attribute ID to a
 * display name. Detect runs a fixed chain of tests on the model text, the firmware text and the
 * ordered attribute IDs, and the first match wins, so earlier and narrower tests shadow later
 * ones. Names are read once from an embedded tab-separated resource into a dictionary keyed by
 * profile and ID, and NameOf looks them up for the current language.
 */
using System.Collections.Concurrent;
using DiskCheckTW.Core.Models;

namespace DiskCheckTW.Core.Analysis;

public static class SmartProfiles
{
    /// <summary>Classify a SATA SSD from its model string and SMART attribute IDs.</summary>
    public static string Detect(PhysicalDiskInfo disk, IReadOnlyList<SmartAttribute> attributes)
    {
        // HDDs get one fixed profile, and every kind other than SATA SSD gets another, including
        // NVMe and Unknown; only SATA SSDs reach the vendor tests below.
        if (disk.Kind is DriveKind.Hdd) return "Smart";
        if (disk.Kind is not DriveKind.SataSsd) return "SmartSsd";

        // Both strings are upper-cased with the invariant culture, so every prefix and fragment
        // below is written in upper case; a null firmware becomes empty.
        string model = disk.Model.ToUpperInvariant(), firmware = (disk.Firmware ?? "").ToUpperInvariant();
        bool Attr(byte id) => attributes.Any(a => a.Id == id);
        bool Model(params string[] prefixes) => prefixes.Any(model.StartsWith);
        bool Contains(params string[] parts) => parts.Any(model.Contains);
        // Sig requires the attribute list to begin with exactly these IDs in this order, and extra
        // attributes after them are allowed; for example, Sig(1, 9, 12) matches 1, 9, 12, 194 but
        // not 9, 1, 12.
        bool Sig(params byte[] ids) => attributes.Count >= ids.Length &&
            ids.Select((id, index) => attributes[index].Id == id).All(match => match);

        // Inside this branch the narrower model codes are tested first, and the X-series rule also
        // needs attribute 175; anything left over falls back to SmartSanDiskGb.
        if (Contains("SANDISK", "SD ULTRA", "SDLF1"))
        {
            if (Contains("SDSSDP", "SDSSDRC")) return "SmartSanDisk";
            if (Contains("1006")) return Contains("8U") ? "SmartSanDiskHpVenus" : "SmartSanDiskHp";
            if (Contains("G1001"))
                return Contains("6S", "7S", "8U") ? "SmartSanDiskLenovoHelenVenus" : "SmartSanDiskLenovo";
            if (Contains("G1012", "Z400S 2.5", "Z400")) return "SmartSanDiskDell";
            if (Contains("SDLF1CRR-", "SDLF1DAR-", "SDLF1CRM-", "SDLF1DAM-")) return "SmartSanDiskCloud";
            if (Contains("X600", "X400", "X300", "X110", "SD5") && Attr(175)) return "SmartSanDiskDell";
            return "SmartSanDiskGb";
        }
        if (Model("ADATA_IM2S", "ADATA_IMSS", "ADATA_ISSS", "IM2S", "IMSS", "ISSS"))
            return "SmartAdataIndustrial";
        if (Model("WDC ", "WD ", "WDS")) return "SmartWdc";
        if (Sig(12, 9, 194, 229, 232, 233)) return "SmartJMicron60x";
        if (Sig(1, 2, 3, 5, 7, 8, 9, 10, 12, 168, 175, 192, 194)) return "SmartJMicron61x";
        if (Sig(1, 2, 3, 5, 7, 8, 9, 10, 12, 167, 168, 169, 170, 173, 175) ||
            Model("ADATA SU700"))
            return "SmartJMicron66x";
        if (Sig(1, 9, 12, 184, 195, 196)) return "SmartIndilinx";
        if (Contains("INTEL", "SOLIDIGM")) return Contains("SSDSCKHB") ? "SmartIntelDc" : "SmartIntel";
        if (Contains("SAMSUNG", "MZ-", "MZ7")) return "SmartSamsung";
        if (Model("CRUCIAL", "MICRON", "MTFD", "CT") ||
            Model("M300", "M400", "M500", "M600", "P300", "P400", "P500", "P600",
                  "C300", "C400", "C500", "C600"))
        {
            bool retailMxBx = Contains("MX500SSD", "BX500SSD", "MX300SSD", "BX300SSD", "MX200SSD",
                                      "BX200SSD", "MX100SSD", "BX100SSD");
            // Retail MX/BX models get MU03 unless the firmware starts with MU01. Otherwise MU03
            // applies only when the model or firmware names it, so an MX500SSD model with MU01
            // firmware and no MU03 anywhere gets SmartMicron.
            return retailMxBx && !firmware.StartsWith("MU01") ? "SmartMicronMU03"
                 : Contains("MU03") || firmware.StartsWith("MU03") ? "SmartMicronMU03"
                 : "SmartMicron";
        }
        if (Contains("KINGSTON"))
            return Contains("SA400") ? "SmartKingstonSA400"
                 : Contains("KC600") ? "SmartKingstonKC600"
                 : Contains("DC500") ? "SmartKingstonDC500"
                 : Contains("SUV400", "SUV500") ? "SmartKingstonSuv"
                 : "SmartKingston";
        if (Contains("SAND FORCE", "SANDFORCE") || Sig(1, 5, 9, 12, 13, 100, 170) ||
            Sig(1, 5, 9, 12, 171, 172))
            return "SmartSandForce";
        // A drive that reports exactly one attribute, with ID 187, gets this profile whatever its
        // model.
        if (Model("MTRON") || (attributes.Count == 1 && attributes[0].Id == 187)) return "SmartMtron";
        if (Model("OCZ", "RADEON R7", "PANASONIC RP-SSB"))
            return Model("OCZ-TRION") || Sig(1, 3, 4, 5, 9, 12, 232, 233)
                ? "SmartOcz" : "SmartOczVector";
        if (Model("PLEXTOR", "LITEON", "CV6-CQ") || Sig(1, 5, 9, 12, 177, 178, 181, 182))
            return "SmartPlextor";
        if (Contains("INDILINX")) return "SmartIndilinx";
        if (Sig(1, 5, 9, 12, 161, 162, 163, 164, 166, 167)) return "SmartRealtek";
        if (Contains("CVC-")) return "SmartSiliconMotionCVC";
        if (Contains("SILICON MOTION", "SMI")) return "SmartSiliconMotion";
        if (Contains("TOSHIBA")) return "SmartToshiba";
        if (Contains("KIOXIA")) return "SmartKioxia";
        if (Contains("SK HYNIX", "HFS", "SHG")) return "SmartSKhynix";
        if (Contains("CV8-", "CVB-", "ER2-")) return "SmartSsstc";
        if (Model("APACER", "ZADAK") || (Model("ADATA AP") && firmware.StartsWith("AP"))) return "SmartApacer";
        if (Contains("ZHITAI")) return "SmartYmtc";
        if (Model("SCY")) return "SmartScy";
        if (Model("RECADATA")) return "SmartRecadata";
        if (Model("MAXIO", "CUSO C5S-EVO")) return "SmartMaxiotek";
        if (Model("CORSAIR")) return "SmartCorsair";
        // The two Phison signatures differ only by attribute 194, so lists with or without it both
        // match.
        if (Contains("PHISON") || Sig(1, 9, 12, 168, 170, 173, 192, 194, 218, 231, 241) ||
            Sig(1, 9, 12, 168, 170, 173, 192, 218, 231, 241))
            return "SmartPhison";
        return "SmartSsd";
    }

    /// <summary>
    /// Built once when the table is first initialized; a missing resource or a malformed row throws
    /// at that point rather than on a later lookup.
    /// </summary>
    private static readonly Dictionary<(string Profile, byte Id), (string ZhTw, string EnUs)> Names = LoadNames();
    private static Dictionary<(string Profile, byte Id), (string ZhTw, string EnUs)> LoadNames()
    {
        using Stream stream = typeof(SmartProfiles).Assembly.GetManifestResourceStream(
            "DiskCheckTW.Core.SmartNames.tsv") ?? throw new InvalidOperationException("SMART name table resource is missing.");
        using var reader = new StreamReader(stream);
        var result = new Dictionary<(string, byte), (string, string)>();
        while (reader.ReadLine() is { } row)
        {
            // Lines starting with # are skipped; every other line, including a blank one, must
            // have exactly four tab-separated fields or the load throws.
            if (row.StartsWith('#')) continue;
            string[] parts = row.Split('\t');
            // The second field is a hexadecimal ID, so C2 parses to 194; a value above FF fails
            // the byte parse and throws.
            if (parts.Length != 4 || !byte.TryParse(parts[1],
                System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte id))
                throw new InvalidDataException("SMART name table has an invalid line.");
            // Fields are profile, ID, Chinese name and English name; a repeated profile and ID
            // pair keeps the last row.
            result[(parts[0], id)] = (parts[2], parts[3]);
        }
        return result;
    }

    /// <summary>Return a localized vendor SMART attribute name for display.</summary>
    public static string NameOf(string profile, byte id)
    {
        // For zh-TW the Chinese and English names are joined with a slash, and otherwise only
        // English is shown; an unknown profile and ID pair gets a generic vendor-specific label in
        // the same style.
        bool zhTw = S.Language.Name == "zh-TW";
        return Names.TryGetValue((profile, id), out var names)
            ? zhTw ? $"{names.ZhTw} / {names.EnUs}" : names.EnUs
            : zhTw ? "廠商定義 / Vendor-specific" : "Vendor-specific";
    }
}
