/*
 * Checks SmartProfiles.Detect, which picks a profile name from a disk's kind, model, firmware and
 * the order of its attribute ids. It also checks attribute names from NameOf and remaining SSD
 * life from SsdLifeRules.Read. The SsdLifeRules tests show that a profile stored in the SMART data
 * is used before detection, and that a value outside a rule's range gives null.
 */
using DiskCheckTW.Core.Analysis;
using DiskCheckTW.Core.Models;
using static DiskCheckTW.Core.Tests.TestData;

namespace DiskCheckTW.Core.Tests;

public class SmartProfilesTests
{
    /// <summary>
    /// Attribute values stay at their defaults, so only the ids and their order reach detection.
    /// </summary>
    private static string Detect(DriveKind kind, string model, string? firmware = null, params byte[] ids) =>
        SmartProfiles.Detect(new PhysicalDiskInfo { Kind = kind, Model = model, Firmware = firmware }, ids.Select(id => Attr(id)).ToArray());

    [Fact]
    public void AnAttributeSignatureBeatsTheModelName()
    {
        // The leading ids 5, 9, 12 fit the model's own profile, while the longer sequence starting
        // with 12 wins over the model name.
        Assert.Equal("SmartSamsung", Detect(DriveKind.SataSsd, "Samsung SSD 860 EVO", null, 5, 9, 12));
        Assert.Equal("SmartJMicron60x", Detect(DriveKind.SataSsd, "Samsung SSD 860 EVO", null, 12, 9, 194, 229, 232, 233, 241));
        // The signature must be the leading attributes, in order.
        Assert.Equal("SmartSamsung", Detect(DriveKind.SataSsd, "Samsung SSD 860 EVO", null, 9, 12, 194, 229, 232, 233));
    }

    [Theory]
    [InlineData(DriveKind.Hdd, "WDC WD10EZEX", null, "Smart")]
    [InlineData(DriveKind.NvmeSsd, "WDS500G3X0C", null, "SmartSsd")]
    [InlineData(DriveKind.SataSsd, "SanDisk SDSSDP064G", null, "SmartSanDisk")]
    [InlineData(DriveKind.SataSsd, "WDS500G2B0A Kingston", null, "SmartWdc")]
    [InlineData(DriveKind.SataSsd, "INTEL SSDSC2 SAMSUNG", null, "SmartIntel")]
    [InlineData(DriveKind.SataSsd, "CT500MX500SSD1", "M3CR046", "SmartMicronMU03")]
    [InlineData(DriveKind.SataSsd, "CT500MX500SSD1", "MU01", "SmartMicron")]
    [InlineData(DriveKind.SataSsd, "KINGSTON SA400S37240G", null, "SmartKingstonSA400")]
    [InlineData(DriveKind.SataSsd, "Generic SSD", null, "SmartSsd")]
    public void VendorChecksRunInOrder(DriveKind kind, string model, string? firmware, string profile)
    {
        // Every case uses ids 5 and 9, so kind, model and firmware decide the profile. A model
        // that matches two vendor checks gets whichever is checked first. The firmware picks
        // between two profiles for the same model.
        Assert.Equal(profile, Detect(kind, model, firmware, 5, 9));
    }

    [Fact]
    public void NamesShowBothLanguagesInChineseAndFallBackToVendorSpecific()
    {
        Language("en-US");
        // An English UI gives the English name. An id the profile lacks falls back to the
        // vendor-specific text.
        Assert.Equal("Reallocated Sectors Count", SmartProfiles.NameOf("Smart", 0x05));
        Assert.Equal("Media Wearout Indicator", SmartProfiles.NameOf("SmartWdc", 0xE6));
        Assert.Equal("Vendor-specific", SmartProfiles.NameOf("SmartWdc", 0x01));
        Language("zh-TW");
        // A Chinese UI puts the Chinese name first and the English name after a slash. An unknown
        // profile also gets the vendor-specific text.
        Assert.Equal("重新配置磁區數 / Reallocated Sectors Count", SmartProfiles.NameOf("Smart", 0x05));
        Assert.Equal("廠商定義 / Vendor-specific", SmartProfiles.NameOf("NoSuchProfile", 0x05));
    }
}

public class SsdLifeRulesTests
{
    [Fact]
    public void ARawByteRuleReadsTheNamedByte()
    {
        var wdc = Ata(DriveKind.SataSsd, "SmartWdc", Attr(0xE6, raw: 0x0A00));
        // 0x0A00 has 10 in byte 1, which gives 100 - 10 = 90.
        Assert.Equal(90, SsdLifeRules.Read(wdc, wdc.AtaSmart!));
    }

    [Fact]
    public void ACurrentValueRuleReadsTheNormalisedValue()
    {
        var disk = new PhysicalDiskInfo { Kind = DriveKind.SataSsd, Model = "CT500MX500SSD1", Firmware = "MU01" };
        // For this model and firmware, life is read straight from attribute CA's current value,
        // 87.
        Assert.Equal(87, SsdLifeRules.Read(disk, new AtaSmartData { Attributes = [Attr(0xCA, current: 87)] }));
    }

    [Fact]
    public void OutOfRangeAndMissingValuesGiveNull()
    {
        var toshiba = new PhysicalDiskInfo { Kind = DriveKind.SataSsd, Model = "TOSHIBA THNSNJ256" };
        // For this model, current 190 gives 90 and current 90 gives null. A disk without the
        // attribute also gives null.
        Assert.Equal(90, SsdLifeRules.Read(toshiba, new AtaSmartData { Attributes = [Attr(0xAD, current: 190)] }));
        Assert.Null(SsdLifeRules.Read(toshiba, new AtaSmartData { Attributes = [Attr(0xAD, current: 90)] }));
        Assert.Null(SsdLifeRules.Read(toshiba, new AtaSmartData { Attributes = [Attr(0x09)] }));
        // A current value of 150 on a disk with no model gives null, and so does 50 on a default
        // disk with a stored profile.
        Assert.Null(SsdLifeRules.Read(new PhysicalDiskInfo { Kind = DriveKind.SataSsd }, new AtaSmartData { Attributes = [Attr(0xE7, current: 150)] }));
        Assert.Null(SsdLifeRules.Read(new PhysicalDiskInfo(), new AtaSmartData { Attributes = [Attr(0xE7, current: 50)], VendorProfile = "SmartMtron" }));
    }

    [Fact]
    public void AStoredVendorProfileWinsOverDetection()
    {
        var samsung = new PhysicalDiskInfo { Kind = DriveKind.SataSsd, Model = "Samsung SSD 860 EVO" };
        SmartAttribute[] attributes = [Attr(0xB1, current: 80), Attr(0xE6, raw: 0x0500)];
        // Detection from the model reads B1's current value, 80. The stored profile instead reads
        // byte 1 of E6, which is 5, giving 95.
        Assert.Equal(80, SsdLifeRules.Read(samsung, new AtaSmartData { Attributes = attributes }));
        Assert.Equal(95, SsdLifeRules.Read(samsung, new AtaSmartData { Attributes = attributes, VendorProfile = "SmartWdc" }));
    }
}
