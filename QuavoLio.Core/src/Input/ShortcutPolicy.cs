namespace QuavoLio.Core.Input;

/// <summary>
/// Pure validation for durable, action-specific shortcut gestures.
/// </summary>
public static class ShortcutPolicy
{
    public enum ValidationError
    {
        None,
        Unrecognized,
        MissingModifier,
        ReservedModifier,
        WindowsModifier,
        RightAlt,
        ReservedCombination
    }

    public const int Control = 1;
    public const int Alt = 2;
    public const int Shift = 4;
    public const int Windows = 8;

    /// <summary>
    /// Validates without applying migration or changing persisted settings. A recognized
    /// primary virtual key extends the fixed combination deny set to layout-dependent equivalents.
    /// </summary>
    public static ValidationError Validate(
        ShortcutBinding? binding,
        int? primaryVirtualKey = null)
    {
        if (binding is not { ScanCode: > 0 and <= 0xE0FF })
        {
            return ValidationError.Unrecognized;
        }

        return binding.Kind switch
        {
            ShortcutKind.ModifierTap => ValidateModifierTap(binding),
            ShortcutKind.Combination => ValidateCombination(binding, primaryVirtualKey),
            _ => ValidationError.Unrecognized
        };
    }

    public static bool IsValid(ShortcutBinding? binding) =>
        Validate(binding) == ValidationError.None;

    public static ShortcutBinding Normalize(
        ShortcutBinding? binding,
        ShortcutBinding fallback) =>
        IsValid(binding) ? binding! : fallback;

    static ValidationError ValidateModifierTap(ShortcutBinding binding)
    {
        if (binding.Modifiers != 0)
        {
            return ValidationError.Unrecognized;
        }

        return binding.ScanCode switch
        {
            // Left and right Ctrl.
            0x1D or 0xE01D => ValidationError.None,

            // Left Alt is accepted as a tap as well.
            0x38 => ValidationError.None,

            // Right Alt.
            0xE038 => ValidationError.RightAlt,

            // Left and right Shift, left and right Windows.
            0x2A
                or 0x36
                or 0xE05B
                or 0xE05C => ValidationError.ReservedModifier,

            _ => ValidationError.Unrecognized
        };
    }

    static ValidationError ValidateCombination(ShortcutBinding binding, int? primaryVirtualKey)
    {
        if (binding.Modifiers is <= 0 or > (Control | Alt | Shift | Windows))
        {
            return ValidationError.MissingModifier;
        }

        if ((binding.Modifiers & Windows) != 0)
        {
            return ValidationError.WindowsModifier;
        }

        if ((binding.Modifiers & Alt) != 0 &&
            (primaryVirtualKey is 0x09 or 0x73
                || binding.ScanCode is 0x0F or 0x3E))
        {
            return ValidationError.ReservedCombination;
        }

        if ((binding.Modifiers & (Control | Alt)) == (Control | Alt) &&
            (primaryVirtualKey == 0x2E || binding.ScanCode == 0xE053))
        {
            return ValidationError.ReservedCombination;
        }

        return ValidationError.None;
    }

    /// <summary>
    /// Compares the complete action contract: scan, primary kind, and every modifier bit.
    /// Display case never changes the identity of a valid binding.
    /// </summary>
    public static bool Same(ShortcutBinding left, ShortcutBinding right) =>
        left.Kind == right.Kind
        && left.ScanCode == right.ScanCode
        && left.Modifiers == right.Modifiers;
}
