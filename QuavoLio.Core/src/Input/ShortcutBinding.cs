namespace QuavoLio.Core.Input;

public sealed record ShortcutBinding(
    ShortcutKind Kind,
    int ScanCode,
    int Modifiers,
    string DisplayLabel)
{
    /// <summary>Standalone left Ctrl tap.</summary>
    public static ShortcutBinding ValidatedDefault { get; } = new(
        ShortcutKind.ModifierTap,
        0x1D,
        0,
        "Ctrl");

    /// <summary>Standalone left Alt tap, the earlier region default.</summary>
    public static ShortcutBinding LegacyRegionDefault { get; } = new(
        ShortcutKind.ModifierTap,
        0x38,
        0,
        "Left Alt");

    /// <summary>The region default, the same binding as ValidatedDefault.</summary>
    public static ShortcutBinding ValidatedRegionDefault { get; } = ValidatedDefault;

    /// <summary>Alt+S default for the select action.</summary>
    public static ShortcutBinding ValidatedSelectDefault { get; } = new(
        ShortcutKind.Combination,
        0x1F,
        ShortcutPolicy.Alt,
        "Alt+S");

    /// <summary>Alt+I default for the input action.</summary>
    public static ShortcutBinding ValidatedInputDefault { get; } = new(
        ShortcutKind.Combination,
        0x17,
        ShortcutPolicy.Alt,
        "Alt+I");
}
