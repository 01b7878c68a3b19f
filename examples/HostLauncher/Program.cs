// Does the native launcher's part (QuavoLio.Compatibility.Host.exe, not in this repository): turns
// its command line into the 72-byte host command and calls CompatibilityHostEntryPoint.Run through
// an unmanaged function pointer, exiting with its result.
// Usage: --install | --uninstall | --service | --agent --nonce <32 lowercase hex> --session <id>
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using QuavoLio.Compatibility.Host;

var (mode, session, nonce) = args switch
{
    ["--install"] => (1, 0, ""),
    ["--service"] => (2, 0, ""),
    ["--agent", "--nonce", var value, "--session", var id] when int.TryParse(id, out var sessionId) && value.Length <= 32 => (3, sessionId, value),
    ["--uninstall"] => (4, 0, ""),
    _ => (0, 0, "")
};
if (mode == 0)
{
    Console.Error.WriteLine("usage: --install | --uninstall | --service | --agent --nonce <32 hex> --session <id>");
    return 2;
}

// Mode at offset 0, session at 4, then the nonce as 32 UTF-16 characters, NUL-padded.
var command = new byte[72];
BinaryPrimitives.WriteInt32LittleEndian(command, mode);
BinaryPrimitives.WriteInt32LittleEndian(command.AsSpan(4), session);
MemoryMarshal.AsBytes(nonce.AsSpan()).CopyTo(command.AsSpan(8));
unsafe
{
    delegate* unmanaged<IntPtr, int, int> run = &CompatibilityHostEntryPoint.Run;
    fixed (byte* buffer = command)
    {
        return run((IntPtr)buffer, command.Length);
    }
}
