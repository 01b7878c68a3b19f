/*
 * Two shortcut kinds; ModifierTap is 0, so it is the default value.
 */
namespace QuavoLio.Core.Input;

public enum ShortcutKind
{
    ModifierTap,
    Combination
}
