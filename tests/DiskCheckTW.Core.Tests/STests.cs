/*
 * Checks how S picks its resource language from the UI culture, and that S.T throws for a key that
 * does not exist.
 */
using System.Resources;

namespace DiskCheckTW.Core.Tests;

public class STests
{
    [Theory]
    [InlineData("zh-TW", "zh-TW")]
    [InlineData("zh-HK", "zh-TW")]
    [InlineData("zh-Hant", "zh-TW")]
    [InlineData("zh-MO", "zh-TW")]
    [InlineData("zh-CN", "en")]
    public void TraditionalChineseVariantsUseZhTwAndEverythingElseEnglish(string culture, string language)
    {
        TestData.Language(culture);
        // Hong Kong, Macau and generic Traditional Chinese all map to zh-TW, while Simplified
        // Chinese gets English.
        Assert.Equal(language, S.Language.Name);
        Assert.Equal(language == "zh-TW" ? "正常" : "Normal", S.T("H089"));
    }

    [Fact]
    public void AMissingKeyThrows()
    {
        TestData.Language("en-US");
        Assert.Throws<MissingManifestResourceException>(() => S.T("Z999"));
    }
}
