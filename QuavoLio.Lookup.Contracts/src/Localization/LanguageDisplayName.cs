/*
 * Maps language codes or names to display labels in the app's current UI language, and keeps that
 * UI language as process-wide state. AppLanguageRuntime stores a preference and the language
 * resolved from it under one lock. Apply updates both and raises LanguageChanged only when either
 * value changes. LanguageDisplayName.Resolve reads Language on every call, so labels follow the
 * latest Apply.
 */
namespace QuavoLio.Lookup.Contracts.Localization;

public static class LanguageDisplayName
{
    public static string Resolve(string? codeOrName, string? fallback = null)
    {
        (string? English, string? Simplified) display = codeOrName?.ToLowerInvariant() switch
        {
            "en" or "english" => ("English", "英语"),
            "zh" or "zh-hans" or "chinese" or "simplified chinese" => ("Chinese", "中文"),
            "ja" or "japanese" => ("Japanese", "日语"),
            "ko" or "korean" => ("Korean", "韩语"),
            "es" or "spanish" => ("Spanish", "西班牙语"),
            "pt" or "portuguese" => ("Portuguese", "葡萄牙语"),
            "fr" or "french" => ("French", "法语"),
            "de" or "german" => ("German", "德语"),
            _ => (null, null)
        };

        // For example, "DE" gives "德语" under SimplifiedChinese; an unknown "xx" gives the
        // fallback, or "xx" itself when no fallback is passed.
        return (AppLanguageRuntime.Language == AppLanguage.SimplifiedChinese ? display.Simplified : display.English)
            ?? fallback
            ?? codeOrName!;
    }
}

public static class AppLanguageRuntime
{
    private static readonly object Gate = new();
    private static AppLanguagePreference preference = AppLanguagePreference.System;
    private static AppLanguage language = AppLanguage.English;

    public static event Action? LanguageChanged;

    public static AppLanguagePreference Preference
    {
        get { lock (Gate) return preference; }
    }

    public static AppLanguage Language
    {
        get { lock (Gate) return language; }
    }

    public static System.Globalization.CultureInfo Culture => CultureFor(Language);

    public static System.Globalization.CultureInfo CultureFor(AppLanguage language) =>
        language == AppLanguage.SimplifiedChinese
            ? System.Globalization.CultureInfo.GetCultureInfo("zh-CN")
            : System.Globalization.CultureInfo.GetCultureInfo("en-US");

    public static void Apply(AppLanguagePreference value)
    {
        // Integer values cast to the enum that match no member are treated as System.
        if (!Enum.IsDefined(value))
        {
            value = AppLanguagePreference.System;
        }

        // Resolving happens at call time, so a System preference follows whatever UI culture is
        // current when Apply runs.
        var resolved = Resolve(value, System.Globalization.CultureInfo.CurrentUICulture);

        lock (Gate)
        {
            // Skipping unchanged updates keeps subscribers from being notified needlessly.
            if (preference == value && language == resolved)
            {
                return;
            }

            preference = value;
            language = resolved;
        }

        // The event is raised after the lock is released, so handlers run without holding Gate.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Only the culture name's "zh" prefix is checked, so "zh-TW" also resolves to
    /// SimplifiedChinese.
    /// </summary>
    public static AppLanguage Resolve(AppLanguagePreference value, System.Globalization.CultureInfo systemCulture) => value switch
    {
        AppLanguagePreference.English => AppLanguage.English,
        AppLanguagePreference.SimplifiedChinese => AppLanguage.SimplifiedChinese,
        _ when systemCulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) => AppLanguage.SimplifiedChinese,
        _ => AppLanguage.English
    };
}
