/*
 * Declares P/Invoke signatures for Windows APIs. They cover opening and duplicating access tokens,
 * getting a session's user token, inspecting the input desktop and session information, reading
 * SID sub-authorities, building a user environment block, and creating, querying and terminating
 * processes under another token. Token handles come back as SafeAccessTokenHandle and are closed
 * on dispose. Process, desktop and WTS memory handles are raw nint values that callers release
 * with CloseHandle, CloseDesktop or WTSFreeMemory.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuavoLio.Compatibility.Platform;

/// <summary>The Windows token, session, desktop and process calls of the compatibility platform.</summary>
internal static class CompatibilityNativeMethods
{
    /// <summary>
    /// SetLastError = true lets callers read Marshal.GetLastWin32Error after a false return.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint process, uint desiredAccess, out SafeAccessTokenHandle token);

    /// <summary>
    /// Returns a pseudo-handle for the current process, which does not need to be closed.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    /// <summary>
    /// When the buffer is too small, the Windows API fails and reports the required size in
    /// returnLength.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, nint information, int length, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint desiredAccess, nint attributes, int impersonationLevel, int tokenType, out SafeAccessTokenHandle newToken);

    /// <summary>
    /// Windows allows this call only from a LocalSystem service holding the TCB privilege.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out SafeAccessTokenHandle token);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    /// <summary>
    /// Per the Windows API, length and lengthNeeded count bytes, not characters.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool GetUserObjectInformationW(nint handle, int index, [Out] char[] information, uint length, out uint lengthNeeded);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseDesktop(nint desktop);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    public static extern bool WTSQuerySessionInformation(nint server, uint sessionId, int informationClass, out nint buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(nint memory);

    /// <summary>
    /// Both return pointers into the SID itself: a byte for the count and a 32-bit value for the
    /// sub-authority, read through Marshal.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern nint GetSidSubAuthorityCount(nint sid);

    [DllImport("advapi32.dll")]
    public static extern nint GetSidSubAuthority(nint sid, uint index);

    [DllImport("advapi32.dll")]
    public static extern bool IsWellKnownSid(nint sid, int wellKnownSidType);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(nint process, uint exitCode);

    /// <summary>
    /// The block is released with DestroyEnvironmentBlock. CreateProcessAsUserW accepts it only
    /// when creationFlags includes CREATE_UNICODE_ENVIRONMENT.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out nint environment, SafeAccessTokenHandle token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(nint environment);

    /// <summary>
    /// commandLine is a StringBuilder because the Unicode CreateProcess functions may modify the
    /// command-line buffer in place.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUserW(
        SafeAccessTokenHandle token,
        string applicationName,
        StringBuilder commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        nint environment,
        string currentDirectory,
        ref CompatibilityStartupInfo startupInfo,
        out CompatibilityProcessInformation processInformation);
}
