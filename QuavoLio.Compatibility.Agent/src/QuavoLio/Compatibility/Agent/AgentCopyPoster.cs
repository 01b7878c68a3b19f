using System.Runtime.InteropServices;

namespace QuavoLio.Compatibility.Agent;

/// <summary>Checks and posts one copy key sequence to the exact current foreground target.</summary>
internal sealed partial class AgentCopyPoster
{
    private Platform.CompatibilityTokenSnapshot agent;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort VirtualKey, ScanCode; public uint Flags, Time; public nuint ExtraInfo; }
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input { [FieldOffset(0)] public uint Type; [FieldOffset(8)] public KeyboardInput KeyboardInput; }
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count,
        [In] Input[] inputs, int size);

    public AgentCopyPoster(Platform.CompatibilityTokenSnapshot agent) => this.agent = agent;

    /// <summary>Checks current foreground again, then sends Ctrl+C without any shell or fallback action.</summary>
    public bool TryPost(Protocol.RuntimeCopyRequest request)
    {
        if (request.TargetHwnd == 0 || request.TargetPid == 0) return false;
        if (!Platform.WindowsTokenInspector.IsDefaultDesktop() || !Platform.WindowsTokenInspector.IsSessionUnlocked(agent.SessionId)) return false;
        nint foreground = GetForegroundWindow();
        if (foreground != nint.Zero && foreground == request.TargetHwnd &&
            GetWindowThreadProcessId(foreground, out uint foregroundPid) != 0 &&
            foregroundPid == request.TargetPid &&
            Platform.WindowsTokenInspector.TryReadProcess(foregroundPid) is { } target &&
            Platform.CompatibilityForegroundPolicy.Decide(agent, target) is Platform.ForegroundDisposition.ElevatedEligible
            && !IsModifierDown())
        {
            Input[] inputs = { Keyboard(0x11, 0), Keyboard(0x43, 0), Keyboard(0x43, KeyUp), Keyboard(0x11, KeyUp) };
            return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
        }
        return false;
    }

    private static bool IsModifierDown() => IsDown(0x10) || IsDown(0x11) || IsDown(0x12) || IsDown(0x5b) || IsDown(0x5c);
    private static bool IsDown(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
    private const uint InputKeyboard = 1, KeyUp = 2;
}
