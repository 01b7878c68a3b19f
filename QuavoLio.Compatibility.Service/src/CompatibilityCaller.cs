using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using QuavoLio.Compatibility.Platform;

namespace QuavoLio.Compatibility.Service;

/// <summary>The process, session and user behind one control pipe connection.</summary>
internal readonly record struct CompatibilityCaller(int ProcessId, int SessionId, string UserSid);

/// <summary>Identifies the control pipe's client from its process token; anonymous or service callers are refused.</summary>
internal sealed class CompatibilityCallerValidator
{
    public bool TryValidate(NamedPipeServerStream pipe, out CompatibilityCaller caller)
    {
        caller = default;
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId) || processId == 0 ||
            WindowsTokenInspector.TryReadProcess(processId) is not { SessionId: > 0, IsInteractive: true, UserSid: { Length: > 0 } userSid } snapshot)
        {
            return false;
        }
        caller = new CompatibilityCaller((int)processId, snapshot.SessionId, userSid);
        return true;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
}
