/*
 * Immutable record of the user's application preferences that AppSettingsNormalizer validates and
 * migrates. Positional parameters carry the older settings, and init-only properties carry the
 * later ones, each with its own default. Properties without an initializer start at false, null or
 * the enum's zero value. Default supplies the fallbacks, such as TargetLanguage, that the
 * normalizer uses when a stored value is rejected.
 */
using QuavoLio.Core.Input;
using QuavoLio.Core.Networking;
using QuavoLio.Lookup.Contracts.Localization;

namespace QuavoLio.Core.Settings;

public sealed record AppSettings(
    int SchemaVersion,
    int SetupVersion,
    string TargetLanguage,
    ShortcutBinding LookupShortcut,
    bool LaunchAtStartup,
    bool LookupPaused,
    bool AnonymousDiagnostics,
    int DiagnosticsConsentVersion,
    Guid? DiagnosticsInstallationId,
    bool CloseToTrayNoticeShown,
    bool AdministratorCompatibilityEnabled = true,
    AppThemePreference ThemePreference = AppThemePreference.System)
{
    public ShortcutBinding SelectShortcut { get; init; } = ShortcutBinding.ValidatedSelectDefault;

    public ShortcutBinding InputShortcut { get; init; } = ShortcutBinding.ValidatedInputDefault;

    public bool ReviewReminderEnabled { get; init; }

    public bool ShowInTaskbar { get; init; }

    public OverlayCardSize AreaCardSize { get; init; }

    public OverlayCardSize SelectCardSize { get; init; }

    public string? SecondaryTargetLanguage { get; init; }

    public ShortcutBinding RegionShortcut { get; init; } = ShortcutBinding.ValidatedRegionDefault;

    public AppLanguagePreference AppLanguagePreference { get; init; }

    /// <summary>
    /// The normalizer keeps only "en-GB", in that casing. Every other value, including null,
    /// becomes "en-US".
    /// </summary>
    public string EnglishPronunciation { get; init; } = "en-US";

    public bool AutoplayPronunciation { get; init; }

    public NetworkConnectionMode NetworkConnectionMode { get; init; }

    /// <summary>
    /// Stamped with the current schema version, so Normalize passes this instance through without
    /// triggering any migration resets.
    /// </summary>
    public static AppSettings Default { get; } = new(
        AppSettingsNormalizer.CurrentSchemaVersion,
        SetupVersion: 0,
        TargetLanguage: "zh-Hans",
        LookupShortcut: ShortcutBinding.ValidatedDefault,
        LaunchAtStartup: false,
        LookupPaused: false,
        AnonymousDiagnostics: false,
        DiagnosticsConsentVersion: 0,
        DiagnosticsInstallationId: null,
        CloseToTrayNoticeShown: false,
        AdministratorCompatibilityEnabled: true,
        ThemePreference: AppThemePreference.System)
    {
        SelectShortcut = ShortcutBinding.ValidatedSelectDefault
    };
}
