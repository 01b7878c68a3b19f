/*
 * Maps vocabulary language codes to a canonical key and to a display name in English or Simplified
 * Chinese, chosen by the current app language. DisplayName relies on CanonicalCode, and any code
 * that is not in the table yields null.
 */
using QuavoLio.Lookup.Contracts;
using QuavoLio.Lookup.Contracts.Localization;

namespace QuavoLio.Core.Settings;

public static class VocabularyLanguageNames
{
    /// <summary>
    /// The keys hold canonical casing, and case-insensitive matching happens in CanonicalCode's
    /// scan rather than in the comparer.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string English, string Chinese)> Names =
        new Dictionary<string, (string English, string Chinese)>(StringComparer.Ordinal)
        {
            ["en"] = ("English", "英语"),
            ["zh-Hans"] = ("Simplified Chinese", "简体中文"),
            ["es"] = ("Spanish", "西班牙语"),
            ["ja"] = ("Japanese", "日语"),
            ["de"] = ("German", "德语"),
            ["fr"] = ("French", "法语"),
            ["pt"] = ("Portuguese", "葡萄牙语"),
            ["ar"] = ("Arabic", "阿拉伯语"),
            ["ko"] = ("Korean", "韩语"),
            ["hi"] = ("Hindi", "印地语"),
            ["it"] = ("Italian", "意大利语"),
            ["ru"] = ("Russian", "俄语"),
            ["nl"] = ("Dutch", "荷兰语"),
            ["pl"] = ("Polish", "波兰语"),
            ["tr"] = ("Turkish", "土耳其语"),
            ["sv"] = ("Swedish", "瑞典语"),
            ["da"] = ("Danish", "丹麦语"),
            ["nb"] = ("Norwegian Bokmål", "挪威语（书面语）"),
            ["ro"] = ("Romanian", "罗马尼亚语"),
            ["cy"] = ("Welsh", "威尔士语"),
            ["is"] = ("Icelandic", "冰岛语"),
        };

    public static string UnknownDisplayName => LocalizedCopy.Text("vocabulary.language.unknown");

    public static string? CanonicalCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        // Example: "zh_CN" becomes "zh-CN", which matches the zh-cn case and returns "zh-Hans".
        var normalized = code.Trim().Replace('_', '-');
        if (normalized.Equals("zh", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("zh-cn", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hans";
        }
        // Returns the table's own casing, so "ZH-HANS" gives "zh-Hans", while an unlisted code
        // such as "pt-BR" gives null.
        return Names.Keys.FirstOrDefault(key =>
            key.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    public static string? DisplayName(string? code)
    {
        var canonical = CanonicalCode(code);
        // The Chinese name is used only when the app language is Simplified Chinese, and the
        // English name otherwise.
        return canonical is not null && Names.TryGetValue(canonical, out var names)
            ? AppLanguageRuntime.Language == AppLanguage.SimplifiedChinese
                ? names.Chinese
                : names.English
            : null;
    }
}
