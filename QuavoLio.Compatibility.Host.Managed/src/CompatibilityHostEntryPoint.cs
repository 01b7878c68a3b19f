/*
 * Decodes a fixed 72-byte command from native memory and runs the matching component. Run returns
 * 2 when TryDecode rejects the buffer. Otherwise Execute builds the chosen component's argument
 * array, and the dispatcher returns that component's exit code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuavoLio.Compatibility.Host;

internal readonly record struct CompatibilityHostCommand(
    CompatibilityHostMode Mode,
    int SessionId,
    string Nonce);

public static class CompatibilityHostEntryPoint
{
    /// <summary>
    /// Layout: mode int at offset 0, session int at offset 4, then 32 UTF-16 chars (64 bytes) at
    /// offset 8, so 4 + 4 + 64 = 72.
    /// </summary>
    internal const int CommandSizeBytes = 72;
    private const int NonceLength = 32;

    [UnmanagedCallersOnly]
    public static int Run(IntPtr command, int sizeBytes)
    {
        if (!TryDecode(command, sizeBytes, out var decoded))
        {
            return 2;
        }

        return Execute(decoded);
    }

    internal static bool TryDecode(
        IntPtr buffer,
        int sizeBytes,
        out CompatibilityHostCommand command)
    {
        command = default;

        if (buffer == IntPtr.Zero || sizeBytes != CommandSizeBytes)
        {
            return false;
        }

        var rawMode = (CompatibilityHostMode)Marshal.ReadInt32(buffer, 0);
        if (!Enum.IsDefined(rawMode))
        {
            return false;
        }

        var sessionId = Marshal.ReadInt32(buffer, 4);
        // Reads exactly 32 chars and trims trailing NULs, so an all-zero field becomes an empty
        // string.
        var nonce = (Marshal.PtrToStringUni(buffer + 8, NonceLength) ?? string.Empty)
            .TrimEnd('\0');

        if (rawMode == CompatibilityHostMode.Agent)
        {
            // Agent needs a session above 0 and exactly 32 lowercase hex chars, so uppercase
            // letters or any NUL padding fail.
            if (sessionId <= 0 ||
                nonce.Length != NonceLength ||
                nonce.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            {
                return false;
            }
        }
        else if (nonce.Length != 0)
        {
            return false;
        }

        command = new CompatibilityHostCommand(rawMode, sessionId, nonce);
        return true;
    }

    internal static int Execute(CompatibilityHostCommand command)
    {
        // The session id is formatted with the invariant culture, so the agent gets plain digits:
        // session 7 becomes "7".
        var dispatcher = new CompatibilityHostDispatcher(mode => mode switch
        {
            CompatibilityHostMode.Installer => Installer.Program.Main(["--install"]),
            CompatibilityHostMode.Uninstaller => Installer.Program.Main(["--uninstall"]),
            CompatibilityHostMode.Service => Service.Program.Main(["--service"]),
            CompatibilityHostMode.Agent => Agent.Program.Main(
            [
                "--session",
                command.SessionId.ToString(CultureInfo.InvariantCulture),
                "--nonce",
                command.Nonce
            ]),
            _ => 2
        });

        return dispatcher.Run(command.Mode);
    }
}
