/*
 * Queries Windows access tokens, sessions and the input desktop through native calls and reduces
 * the answers to plain values. ReadCurrent and TryReadProcess open a token with query access and
 * pass it to Read. Read gathers the session id, integrity RID, elevation, linked-token presence,
 * user SID and LocalSystem check into a CompatibilityTokenSnapshot. Other helpers obtain a
 * session's user token, a linked token or a primary duplicate, and test whether the input desktop
 * is named Default or a session is unlocked. Buffers and handles opened for a method's own use are
 * released in finally blocks or using statements, and failed queries mostly yield 0, false, null
 * or an empty string.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace QuavoLio.Compatibility.Platform;

/// <summary>
/// Numeric arguments handed directly to the native calls. Each must keep the value that the native
/// API defines for the constant of the same name.
/// </summary>
internal static class CompatibilityNativeConstants
{
    public const uint TokenQuery = 8;
    public const uint TokenCreateProcessAccess = 395;
    public const uint ProcessQueryLimitedInformation = 4096;
    public const uint CreateUnicodeEnvironment = 1024;
    public const uint StillActive = 259;
    public const int TokenUser = 1;
    public const int TokenSessionId = 12;
    public const int TokenLinkedToken = 19;
    public const int TokenElevation = 20;
    public const int TokenIntegrityLevel = 25;
    public const int SecurityImpersonation = 2;
    public const int TokenPrimary = 1;
    public const int WinLocalSystemSid = 22;
}

/// <summary>
/// Matches the native layout that PtrToStructure reads from token buffers: a SID pointer followed
/// by attribute flags. The field order must not change.
/// </summary>
internal readonly struct CompatibilitySidAndAttributes
{
    public readonly nint Sid;
    public readonly uint Attributes;
}

/// <summary>
/// Layout of the linked-token query result, a single handle value.
/// </summary>
internal readonly struct CompatibilityTokenLinkedToken
{ public readonly nint LinkedToken; }

/// <summary>
/// Marshalled sequentially with Unicode strings, so field order and types must match the native
/// startup structure exactly.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct CompatibilityStartupInfo
{
    public int Size; public string Reserved;
    public string Desktop; public string Title;
    public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
    public short ShowWindow, Reserved2Count;
    public nint Reserved2, StandardInput, StandardOutput, StandardError;
}

/// <summary>
/// Default sequential layout, so the field order must match the native structure it is marshalled
/// to.
/// </summary>
internal struct CompatibilityProcessInformation
{
    public nint Process, Thread;
    public uint ProcessId, ThreadId;
}

public static class WindowsTokenInspector
{
    public static CompatibilityTokenSnapshot ReadCurrent()
    {
        // GetCurrentProcess returns a pseudo-handle, so nothing needs closing here. Unlike
        // TryReadProcess, a failure to open the token throws.
        if (!CompatibilityNativeMethods.OpenProcessToken(
            CompatibilityNativeMethods.GetCurrentProcess(),
            CompatibilityNativeConstants.TokenQuery,
            out var token))
            throw new InvalidOperationException("The current process token is unavailable.");
        using (token)
            return Read(token);
    }

    public static CompatibilityTokenSnapshot? TryReadProcess(uint processId)
    {
        // Limited query access is enough to open the token. The process handle is closed in
        // finally whether or not the token opens, and a process that cannot be opened yields null.
        var process = CompatibilityNativeMethods.OpenProcess(
            CompatibilityNativeConstants.ProcessQueryLimitedInformation,
            false,
            processId);
        if (process == 0) return null;
        try
        {
            if (!CompatibilityNativeMethods.OpenProcessToken(
                process,
                CompatibilityNativeConstants.TokenQuery,
                out var token))
                return null;
            using (token) return Read(token);
        }
        finally
        {
            CompatibilityNativeMethods.CloseHandle(process);
        }
    }

    public static CompatibilityTokenSnapshot Read(SafeAccessTokenHandle token)
    {
        var sessionId = ReadInt32(token, CompatibilityNativeConstants.TokenSessionId);
        var linked = TryGetLinkedToken(token, out var linkedToken);
        // Read only needs to know whether a linked token exists, so the handle is disposed at
        // once.
        linkedToken?.Dispose();
        var system = IsSystem(token);
        // A token counts as interactive only when its session id is positive and it is not
        // LocalSystem. A LocalSystem service in session 0 gives false on both counts, while a user
        // in session 1 gives true.
        return new(
            sessionId,
            ReadIntegrityRid(token),
            ReadInt32(token, CompatibilityNativeConstants.TokenElevation) != 0,
            linked,
            sessionId > 0 && !system,
            system,
            ReadUserSid(token));
    }

    public static bool TryGetSessionUserToken(
        int sessionId,
        out SafeAccessTokenHandle token)
    {
        // Assigned first so that the out parameter holds an empty handle when sessionId <= 0 skips
        // the native call.
        token = new SafeAccessTokenHandle(nint.Zero);
        return sessionId > 0 &&
               CompatibilityNativeMethods.WTSQueryUserToken((uint)sessionId, out token);
    }

    public static bool TryGetLinkedToken(
        SafeAccessTokenHandle token,
        out SafeAccessTokenHandle? linked)
    {
        linked = null;
        var size = Marshal.SizeOf<CompatibilityTokenLinkedToken>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // The buffer holds exactly one handle. On success the caller owns the returned handle
            // and must dispose it.
            if (!CompatibilityNativeMethods.GetTokenInformation(
                token,
                CompatibilityNativeConstants.TokenLinkedToken,
                buffer,
                size,
                out _))
                return false;
            var value = Marshal.PtrToStructure<CompatibilityTokenLinkedToken>(buffer);
            // A zero handle is reported as no linked token, and linked stays null.
            if (value.LinkedToken == 0) return false;
            linked = new SafeAccessTokenHandle(value.LinkedToken);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Duplicates the token as a primary token with the TokenCreateProcessAccess rights. The caller
    /// owns the returned handle.
    /// </summary>
    public static bool TryDuplicatePrimaryToken(
        SafeAccessTokenHandle token,
        out SafeAccessTokenHandle primary) =>
        CompatibilityNativeMethods.DuplicateTokenEx(
            token,
            CompatibilityNativeConstants.TokenCreateProcessAccess,
            0,
            CompatibilityNativeConstants.SecurityImpersonation,
            CompatibilityNativeConstants.TokenPrimary,
            out primary);

    public static bool IsDefaultDesktop()
    {
        // Read-objects access is enough to query the desktop's name.
        const uint desktopReadObjects = 1;
        var desktop = CompatibilityNativeMethods.OpenInputDesktop(
            0,
            false,
            desktopReadObjects);
        if (desktop == 0) return false;
        try
        {
            // The native call takes a byte count, hence Length * 2. Trailing null characters are
            // trimmed before the case-insensitive comparison with "Default".
            var buffer = new char[64];
            return CompatibilityNativeMethods.GetUserObjectInformationW(
                       desktop,
                       2,
                       buffer,
                       (uint)(buffer.Length * 2),
                       out _) &&
                   new string(buffer).TrimEnd('\0')
                       .Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CompatibilityNativeMethods.CloseDesktop(desktop);
        }
    }

    public static bool IsSessionUnlocked(int sessionId)
    {
        const int sessionInfo = 1;
        const int sessionLockState = 25;
        const int unlocked = 1;
        // Session 0 and negative ids are answered false before any native call.
        if (sessionId <= 0 ||
            !CompatibilityNativeMethods.WTSQuerySessionInformation(
                0,
                (uint)sessionId,
                sessionLockState,
                out var data,
                out var bytes))
            return false;
        try
        {
            // The level-1 union follows the level at offset 8 in 32-bit and 64-bit processes
            // alike, since it holds 8-byte members.
            const int sessionIdOffset = 8;
            const int lockStateOffset = sessionIdOffset + 8;
            // With lockStateOffset at 16, at least 20 bytes must be returned. The level and the
            // echoed session id must both match before the lock state is trusted.
            return bytes >= lockStateOffset + 4 &&
                   Marshal.ReadInt32(data, 0) == sessionInfo &&
                   Marshal.ReadInt32(data, sessionIdOffset) == sessionId &&
                   Marshal.ReadInt32(data, lockStateOffset) == unlocked;
        }
        finally
        {
            CompatibilityNativeMethods.WTSFreeMemory(data);
        }
    }

    private static int ReadInt32(SafeAccessTokenHandle token, int informationClass)
    {
        // A failed query returns 0, the same value as a genuine zero such as session 0 or a
        // non-elevated token.
        var buffer = Marshal.AllocHGlobal(4);
        try
        {
            return CompatibilityNativeMethods.GetTokenInformation(
                       token,
                       informationClass,
                       buffer,
                       4,
                       out _)
                ? Marshal.ReadInt32(buffer)
                : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int ReadIntegrityRid(SafeAccessTokenHandle token)
    {
        // This call passes no buffer and only learns the required length, so its false result is
        // expected and ignored.
        CompatibilityNativeMethods.GetTokenInformation(
            token,
            CompatibilityNativeConstants.TokenIntegrityLevel,
            0,
            0,
            out var length);
        if (length <= 0) return 0;
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!CompatibilityNativeMethods.GetTokenInformation(
                token,
                CompatibilityNativeConstants.TokenIntegrityLevel,
                buffer,
                length,
                out _))
                return 0;
            // The integrity label is a SID whose last sub-authority is the RID, which lines up
            // with CompatibilityIntegrity, for example 0x3000 for High.
            var value = Marshal.PtrToStructure<CompatibilitySidAndAttributes>(buffer);
            var count = CompatibilityNativeMethods.GetSidSubAuthorityCount(value.Sid);
            if (count == 0) return 0;
            // GetSidSubAuthorityCount returns a pointer to the count byte, so the byte is read
            // through it. With one sub-authority, the RID is taken from index 0.
            var countByte = Marshal.ReadByte(count);
            var rid = CompatibilityNativeMethods.GetSidSubAuthority(
                value.Sid,
                countByte - 1u);
            return rid == 0 ? 0 : Marshal.ReadInt32(rid);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// If the user SID cannot be read, the token is reported as not LocalSystem.
    /// </summary>
    private static bool IsSystem(SafeAccessTokenHandle token) =>
        WithTokenUserSid(
            token,
            sid => CompatibilityNativeMethods.IsWellKnownSid(
                sid,
                CompatibilityNativeConstants.WinLocalSystemSid),
            false);

    /// <summary>
    /// Returns the SID's string form, or an empty string when the token user cannot be read.
    /// </summary>
    private static string ReadUserSid(SafeAccessTokenHandle token) =>
        WithTokenUserSid(
            token,
            sid => new SecurityIdentifier(sid).Value,
            string.Empty);

    /// <summary>
    /// Probes the size first, then reads the token user. read runs while the buffer is still
    /// allocated because the SID pointer points inside it, so read must not keep that pointer.
    /// </summary>
    private static T WithTokenUserSid<T>(
        SafeAccessTokenHandle token,
        Func<nint, T> read,
        T fallback)
    {
        CompatibilityNativeMethods.GetTokenInformation(
            token,
            CompatibilityNativeConstants.TokenUser,
            0,
            0,
            out var length);
        if (length <= 0) return fallback;
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            return CompatibilityNativeMethods.GetTokenInformation(
                       token,
                       CompatibilityNativeConstants.TokenUser,
                       buffer,
                       length,
                       out _)
                ? read(Marshal.PtrToStructure<CompatibilitySidAndAttributes>(buffer).Sid)
                : fallback;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}

/// <summary>
/// Allowed has the value 0, so a default-initialised decision reads as Allowed.
/// </summary>
public enum CompatibilityLaunchDecision
{
    Allowed,
    InvalidServiceIdentity,
    InvalidSession,
    CrossSession,
    NoLinkedAdministratorToken,
    NonInteractiveSession,
    UnprotectedAgent,
    UntrustedPublisher,
    DefaultDesktopUnavailable
}

/// <summary>
/// Integrity RIDs in the form ReadIntegrityRid returns; a higher number means a higher integrity
/// level.
/// </summary>
public static class CompatibilityIntegrity
{
    public const int Medium = 0x2000;
    public const int High = 0x3000;
    public const int System = 0x4000;
}
/// <summary>
/// Stored in a byte with values starting at 1, so a default of 0 matches none of the members.
/// </summary>
public enum ForegroundDisposition : byte
{
    Ordinary = 1,
    ElevatedEligible = 2,
    Unsupported = 3
}

/// <summary>
/// Its members have the same signatures as IsSessionUnlocked, IsDefaultDesktop and TryReadProcess
/// on WindowsTokenInspector.
/// </summary>
internal interface ICompatibilityForegroundEnvironment
{
    bool IsSessionUnlocked(int sessionId);
    bool IsDefaultDesktop();
    CompatibilityTokenSnapshot? TryReadProcess(uint processId);
}
