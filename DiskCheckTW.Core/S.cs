using System.Globalization;
using System.Resources;

namespace DiskCheckTW.Core;

/// <summary>
/// Localization, Core-internal. Keys live in Resources/Strings*.resx.
/// Missing key = bug, never production.
///
/// Language is derived from the Windows UI Culture name, NOT a declared supported-culture
/// list. Anything other than the Traditional Chinese variants resolves to the "en"
/// neutral culture.
///
/// Only zh-TW and en are translated. zh-Hant, zh-HK and zh-MO also use zh-TW.
/// A Simplified-Chinese locale is therefore NOT caught by these values and gets
/// the English resources.
/// </summary>
public static class S
{
    /// <summary>
    /// Re-evaluated on every access, so a UI culture change during the run switches the language of
    /// all later strings.
    /// </summary>
    public static CultureInfo Language =>
        CultureInfo.CurrentUICulture.Name is "zh-TW" or "zh-Hant" or "zh-HK" or "zh-MO"
            ? CultureInfo.GetCultureInfo("zh-TW")
            : CultureInfo.GetCultureInfo("en");

    private static readonly ResourceManager Resources = new("DiskCheckTW.Core.Strings", typeof(S).Assembly);

    /// <summary>
    /// True exactly when Language resolved to zh-TW, which covers all four Traditional Chinese
    /// names.
    /// </summary>
    private static bool Zh => Language.Name == "zh-TW";

    /// <summary>Localized list separator (、 for zh-TW, ', ' for en).</summary>
    public static string ListSep => Zh ? "、" : ", ";
    /// <summary>Localized label colon (： for zh-TW, ': ' for en).</summary>
    public static string Colon => Zh ? "：" : ": ";
    /// <summary>Localized field separator (｜ for zh-TW, ' | ' for en).</summary>
    public static string Bar => Zh ? "｜" : " | ";
    /// <summary>Localized parenthetical wrap (（x） for zh-TW, ' (x)' for en).</summary>
    public static string Paren(string inner) => Zh ? $"（{inner}）" : $" ({inner})";

    /// <summary>
    /// Throws instead of falling back to the key, so a missing translation fails loudly rather than
    /// printing a key into the report.
    /// </summary>
    public static string T(string key) =>
        Resources.GetString(key, Language) ?? throw new MissingManifestResourceException($"Missing translation: {key}");

    /// <summary>
    /// Formats with the resolved language, not the thread culture, so placeholders follow zh-TW or
    /// en.
    /// </summary>
    public static string F(string key, params object[] values) =>
        string.Format(Language, T(key), values);
}
