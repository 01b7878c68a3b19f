using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using QuavoLio.Lookup.Contracts;
using QuavoLio.Lookup.Contracts.Localization;

namespace QuavoLio.Core.Settings;

public sealed record SettingsLoadResult(
    AppSettings Settings,
    SettingsRecoveryKind RecoveryKind,
    string? PreservedCorruptFile);

public sealed record OverlayCardSize(double Width, double MaxHeight)
{
    public const double DefaultWidth = 420;
    public const double DefaultMaxHeight = 400;
    public const double MinimumWidth = 360;
    public const double MinimumMaxHeight = 157;

    public static OverlayCardSize? Normalize(OverlayCardSize? size)
    {
        if (size is null ||
            !double.IsFinite(size.Width) ||
            !double.IsFinite(size.MaxHeight) ||
            size.Width <= 0 ||
            size.MaxHeight <= 0)
        {
            return null;
        }

        return size with
        {
            Width = Math.Max(MinimumWidth, size.Width),
            MaxHeight = Math.Max(MinimumMaxHeight, size.MaxHeight),
        };
    }
}

public sealed record SupportedLanguage(string Code, string DisplayName);

public static class SupportedLanguages
{
    public static IReadOnlyList<SupportedLanguage> Source { get; } =
    [
        new("auto", "Auto-detect"),
        new("en", "English"),
        new("zh-Hans", "简体中文"),
        new("ja", "日本語"),
        new("ko", "한국어"),
        new("es", "Español"),
        new("pt", "Português"),
        new("fr", "Français"),
        new("de", "Deutsch"),
    ];

    public static IReadOnlyList<SupportedLanguage> SourceFor(AppLanguage language)
    {
        var values = new List<SupportedLanguage>
        {
            new("auto", LocalizedCopy.Text("settings.sourceLanguage.auto", language)),
        };
        values.AddRange(Source.Skip(1));
        return [.. values];
    }

    public static IReadOnlyList<SupportedLanguage> Target { get; } =
    [
        new("zh-Hans", "简体中文"),
        new("en", "English"),
        new("es", "Español"),
        new("ja", "日本語"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("pt", "Português"),
        new("ko", "한국어"),
    ];
}
