/*
 * Repairs settings that may have been loaded from an older schema and returns a copy stamped with
 * CurrentSchemaVersion. Each field added in a later schema is reset to its default when the
 * input's SchemaVersion is below the version that introduced it. Unknown enum values and
 * unsupported language codes fall back to defaults. Shortcuts that fail ShortcutPolicy are
 * replaced, and a "Left Ctrl" label is shortened. Diagnostics consent survives only when it is
 * internally consistent.
 */
using QuavoLio.Core.Input;
using QuavoLio.Core.Networking;
using QuavoLio.Lookup.Contracts.Localization;

namespace QuavoLio.Core.Settings;

public static class AppSettingsNormalizer
{
    /// <summary>
    /// Every output carries this value, so normalizing a second time clears no fields. For example,
    /// input at version 9 loses its SelectShortcut because that gate requires version 10 or higher.
    /// </summary>
    public const int CurrentSchemaVersion = 15;
    /// <summary>
    /// A stored consent or decline made under any other version is treated as no decision, and its
    /// consent version becomes 0.
    /// </summary>
    public const int CurrentDiagnosticsConsentVersion = 1;

    public static AppSettings Normalize(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Ordinal, case-sensitive match, so "zh-hans" falls back to the default "zh-Hans".
        var targetLanguage = SupportedLanguages.Target.Any(language => language.Code == settings.TargetLanguage)
            ? settings.TargetLanguage
            : AppSettings.Default.TargetLanguage;
        // Enum.IsDefined rejects numeric values that match no declared member.
        var themePreference = Enum.IsDefined(settings.ThemePreference)
            ? settings.ThemePreference
            : AppThemePreference.System;
        var appLanguage = Enum.IsDefined(settings.AppLanguagePreference)
            ? settings.AppLanguagePreference
            : AppLanguagePreference.System;
        var networkConnectionMode = Enum.IsDefined(settings.NetworkConnectionMode)
            ? settings.NetworkConnectionMode
            : NetworkConnectionMode.System;
        var englishPronunciation = string.Equals(settings.EnglishPronunciation, "en-GB", StringComparison.OrdinalIgnoreCase)
            ? "en-GB"
            : "en-US";
        // Settings older than schema 3 lose any diagnostics decision.
        var reset = settings.SchemaVersion < 3;
        // Opt-in is kept only at the current consent version with a non-empty id. For example, an
        // opt-in with Guid.Empty becomes false, with a null id and version 0.
        var hasConsentedInstallationId = !reset
                                         && settings.AnonymousDiagnostics
                                         && settings.DiagnosticsConsentVersion == CurrentDiagnosticsConsentVersion
                                         && settings.DiagnosticsInstallationId is { } installationId
                                         && installationId != Guid.Empty;
        // A decline is kept only when no id remains. A decline that still holds an id drops to
        // consent version 0.
        var declinedConsentMustBeRecorded = !reset
                                            && !settings.AnonymousDiagnostics
                                            && settings.DiagnosticsConsentVersion == CurrentDiagnosticsConsentVersion
                                            && settings.DiagnosticsInstallationId is null;
        // Members not listed, such as SetupVersion and LaunchAtStartup, are copied unchanged. A
        // null SecondaryTargetLanguage can't match a code and stays null. Schemas below 4 force
        // AdministratorCompatibilityEnabled to true.
        return settings with
        {
            SchemaVersion = CurrentSchemaVersion,
            TargetLanguage = targetLanguage,
            SecondaryTargetLanguage = SupportedLanguages.Target.Any(language => language.Code == settings.SecondaryTargetLanguage)
                ? settings.SecondaryTargetLanguage
                : null,
            LookupShortcut = NormalizeLookupShortcut(settings),
            SelectShortcut = NormalizeSelectShortcut(settings),
            InputShortcut = settings.SchemaVersion >= 14
                            && settings.InputShortcut is { Kind: ShortcutKind.Combination } inputShortcut
                            && ShortcutPolicy.IsValid(inputShortcut)
                ? inputShortcut
                : ShortcutBinding.ValidatedInputDefault,
            ReviewReminderEnabled = settings.SchemaVersion >= 14 && settings.ReviewReminderEnabled,
            ShowInTaskbar = settings.SchemaVersion >= 15 && settings.ShowInTaskbar,
            AreaCardSize = OverlayCardSize.Normalize(settings.AreaCardSize),
            SelectCardSize = OverlayCardSize.Normalize(settings.SelectCardSize),
            AdministratorCompatibilityEnabled = settings.SchemaVersion < 4 || settings.AdministratorCompatibilityEnabled,
            RegionShortcut = NormalizeRegionShortcut(settings),
            AppLanguagePreference = settings.SchemaVersion < 7
                ? AppLanguagePreference.System
                : appLanguage,
            ThemePreference = themePreference,
            EnglishPronunciation = englishPronunciation,
            AutoplayPronunciation = settings.AutoplayPronunciation,
            NetworkConnectionMode = settings.SchemaVersion < 13
                ? NetworkConnectionMode.System
                : networkConnectionMode,
            AnonymousDiagnostics = hasConsentedInstallationId,
            DiagnosticsConsentVersion = reset
                ? 0
                : hasConsentedInstallationId || declinedConsentMustBeRecorded
                    ? CurrentDiagnosticsConsentVersion
                    : 0,
            DiagnosticsInstallationId = !hasConsentedInstallationId
                ? null
                : settings.DiagnosticsInstallationId
        };
    }

    /// <summary>
    /// Only the exact, case-sensitive label "Left Ctrl" is rewritten. Other labels and fields are
    /// left as they are.
    /// </summary>
    private static ShortcutBinding NormalizeShortcutDisplayLabel(
        ShortcutBinding shortcut) =>
        shortcut.DisplayLabel == "Left Ctrl"
            ? shortcut with { DisplayLabel = "Ctrl" }
            : shortcut;

    /// <summary>
    /// The region shortcut is reset for schemas before 6, even when it is valid.
    /// </summary>
    private static ShortcutBinding NormalizeRegionShortcut(AppSettings settings)
    {
        if (settings.SchemaVersion < 6)
        {
            return ShortcutBinding.ValidatedRegionDefault;
        }

        return IsValidShortcut(settings.RegionShortcut)
            ? NormalizeShortcutDisplayLabel(settings.RegionShortcut)
            : ShortcutBinding.ValidatedRegionDefault;
    }

    /// <summary>
    /// Unlike the other shortcuts, this one has no schema gate, only the validity check.
    /// </summary>
    private static ShortcutBinding NormalizeLookupShortcut(AppSettings settings) =>
        IsValidShortcut(settings.LookupShortcut)
            ? NormalizeShortcutDisplayLabel(settings.LookupShortcut)
            : ShortcutBinding.ValidatedDefault;

    /// <summary>
    /// Schemas before 10 always get the default select shortcut.
    /// </summary>
    private static ShortcutBinding NormalizeSelectShortcut(AppSettings settings) =>
        settings.SchemaVersion >= 10 && IsValidShortcut(settings.SelectShortcut)
            ? NormalizeShortcutDisplayLabel(settings.SelectShortcut)
            : ShortcutBinding.ValidatedSelectDefault;

    private static bool IsValidShortcut(ShortcutBinding shortcut) =>
        ShortcutPolicy.IsValid(shortcut);
}
