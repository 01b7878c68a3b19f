/*
 * Immutable description of a window's handle, process, class, OS build and shell kind, with None
 * as a shared empty value.
 */
namespace QuavoLio.Core.Lookup;

public readonly record struct ShellSurfaceSnapshot(
    long WindowHandle,
    uint ProcessId,
    string ProcessName,
    string WindowClass,
    int WindowsBuild,
    ShellSurfaceKind Kind)
{
    public static ShellSurfaceSnapshot None { get; } = new(
        WindowHandle: 0,
        ProcessId: 0,
        ProcessName: string.Empty,
        WindowClass: string.Empty,
        WindowsBuild: 0,
        Kind: ShellSurfaceKind.None);

    /// <summary>
    /// None fails this check, because its handle, process id and kind are all empty.
    /// </summary>
    public bool IsSupported => WindowHandle != 0 && ProcessId != 0 && Kind != ShellSurfaceKind.None;
}
