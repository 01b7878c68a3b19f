/*
 * Holds two marker values for an input event's extra-information field, and IsOwn tests a value
 * against both.
 */
namespace QuavoLio.Lookup.Contracts.Input;

public static class SyntheticInputOrigin
{
    public const nuint Copy = 0x4854534C;
    public const nuint ShellDismissal = 0x48545348;

    public static bool IsOwn(nuint extraInformation)
    {
        return extraInformation is ShellDismissal or Copy;
    }
}
