/*
 * Launches an agent process under the elevated linked token of a session's user and wraps its
 * process handle. Launch reads the session user token and asks CompatibilityLaunchPolicy for a
 * decision. It then takes the linked token, duplicates it as a primary token and rechecks that
 * token before CreateAgent starts the expected host on the interactive desktop. Every failure
 * returns a result with no process, the decision and the last Win32 error; on success
 * CompatibilityAgentProcess owns the process handle.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace QuavoLio.Compatibility.Platform;

public sealed class CompatibilityAgentProcess : IDisposable
{
    /// <summary>
    /// Owned native process handle; Stop and Dispose swap it to zero atomically, so it is closed
    /// once even if both run at the same time.
    /// </summary>
    private IntPtr process;

    public CompatibilityAgentProcess(int processId, IntPtr processHandle)
    {
        process = processHandle;
        ProcessId = processId;
    }

    public int ProcessId { get; }

    public bool IsRunning
    {
        get
        {
            // Reports running only while the handle is still held and the exit code is still the
            // active marker, so it reads false after Stop or Dispose.
            var handle = Volatile.Read(ref process);
            return handle != IntPtr.Zero
                && CompatibilityNativeMethods.GetExitCodeProcess(handle, out var exitCode)
                && exitCode == CompatibilityNativeConstants.StillActive;
        }
    }

    public void Stop()
    {
        // Terminates with exit code 0; a second Stop or a later Dispose finds zero and does
        // nothing.
        var handle = Interlocked.Exchange(ref process, IntPtr.Zero);
        if (handle == IntPtr.Zero)
        {
            return;
        }

        CompatibilityNativeMethods.TerminateProcess(handle, 0);
        CompatibilityNativeMethods.CloseHandle(handle);
    }

    public void Dispose()
    {
        // Closes the handle without ending the process, so the agent keeps running after disposal
        // unless Stop was called first.
        var handle = Interlocked.Exchange(ref process, IntPtr.Zero);
        if (handle != IntPtr.Zero)
        {
            CompatibilityNativeMethods.CloseHandle(handle);
        }
    }
}

public readonly record struct CompatibilityAgentLaunchResult(
    CompatibilityAgentProcess? Process,
    CompatibilityLaunchDecision Decision,
    int Win32Error,
    string UserSid)
{
    /// <summary>
    /// Needs both a process and an Allowed decision; results built by Failed always have a null
    /// Process.
    /// </summary>
    public bool Succeeded => Process is not null && Decision == CompatibilityLaunchDecision.Allowed;
}

public sealed class CompatibilityAgentLauncher
{
    public CompatibilityAgentLaunchResult Launch(int sessionId, string nonce)
    {
        if (!WindowsTokenInspector.TryGetSessionUserToken(sessionId, out var userToken))
        {
            return Failed(CompatibilityLaunchDecision.InvalidSession);
        }

        // Each using block disposes its token on every return path, including the early failure
        // returns below.
        using (userToken)
        {
            var currentHost = WindowsTokenInspector.ReadCurrent();
            var userSnapshot = WindowsTokenInspector.Read(userToken);
            var protectedHost = CompatibilityPathPolicy.IsProtectedHost(CompatibilityPathPolicy.ExpectedHostPath);
            var hostTrusted = new MachineUpdateTrustVerifier()
                .IsTrustedInstalledHost(CompatibilityPathPolicy.ExpectedHostPath);
            // The default desktop is always passed as available here.
            var launchDecision = CompatibilityLaunchPolicy.Decide(
                currentHost,
                userSnapshot,
                sessionId,
                protectedHost,
                hostTrusted,
                defaultDesktopAvailable: true);
            if (launchDecision != CompatibilityLaunchDecision.Allowed)
            {
                return Failed(launchDecision);
            }

            if (!WindowsTokenInspector.TryGetLinkedToken(userToken, out var linkedToken)
                || linkedToken is null)
            {
                return Failed(CompatibilityLaunchDecision.NoLinkedAdministratorToken);
            }

            using (linkedToken)
            {
                if (!WindowsTokenInspector.TryDuplicatePrimaryToken(linkedToken, out var primaryToken))
                {
                    return Failed(CompatibilityLaunchDecision.NoLinkedAdministratorToken);
                }

                using (primaryToken)
                {
                    var linkedSnapshot = WindowsTokenInspector.Read(primaryToken);
                    // Rechecks the duplicated token itself: it must belong to the requested
                    // session, have at least high integrity and be elevated, otherwise the launch
                    // is refused as having no usable administrator token.
                    if (linkedSnapshot.SessionId != sessionId || linkedSnapshot.IntegrityRid < CompatibilityIntegrity.High || !linkedSnapshot.IsElevated)
                    {
                        return Failed(CompatibilityLaunchDecision.NoLinkedAdministratorToken);
                    }

                    return CreateAgent(primaryToken, linkedSnapshot.UserSid, sessionId, nonce);
                }
            }
        }
    }

    private static CompatibilityAgentLaunchResult CreateAgent(
        SafeAccessTokenHandle token,
        string userSid,
        int sessionId,
        string nonce)
    {
        // Builds the environment of the token's user without inheriting this process's variables;
        // the finally block destroys it whether or not CreateProcessAsUserW succeeds.
        if (!CompatibilityNativeMethods.CreateEnvironmentBlock(out var environment, token, inherit: false))
        {
            return Failed(CompatibilityLaunchDecision.InvalidSession);
        }

        try
        {
            var executable = CompatibilityPathPolicy.ExpectedHostPath;
            var startup = new CompatibilityStartupInfo
            {
                Size = Marshal.SizeOf<CompatibilityStartupInfo>(),
                Desktop = "winsta0\\default"
            };
            // Passed as a mutable buffer because CreateProcessW may write into its command-line
            // argument.
            var command = new System.Text.StringBuilder(BuildAgentCommand(executable, sessionId, nonce));
            if (!CompatibilityNativeMethods.CreateProcessAsUserW(
                    token,
                    executable,
                    command,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    inheritHandles: false,
                    CompatibilityNativeConstants.CreateUnicodeEnvironment,
                    environment,
                    CompatibilityPathPolicy.ProtectedRoot,
                    ref startup,
                    out var information))
            {
                return Failed(CompatibilityLaunchDecision.InvalidSession);
            }

            // The thread handle is closed at once, and ownership of the process handle passes to
            // CompatibilityAgentProcess.
            CompatibilityNativeMethods.CloseHandle(information.Thread);
            return new CompatibilityAgentLaunchResult(
                new CompatibilityAgentProcess((int)information.ProcessId, information.Process),
                CompatibilityLaunchDecision.Allowed,
                0,
                userSid);
        }
        finally
        {
            CompatibilityNativeMethods.DestroyEnvironmentBlock(environment);
        }
    }

    /// <summary>
    /// Example: executable C:\Host.exe, nonce abc and session 3 give "C:\Host.exe" --agent --nonce
    /// "abc" --session 3.
    /// </summary>
    internal static string BuildAgentCommand(string executable, int sessionId, string nonce)
        => $"\"{executable}\" --agent --nonce {QuoteArgument(nonce)} --session {sessionId}";

    /// <summary>
    /// Quotes per the Windows command-line rules: backslashes stay literal except before a quote,
    /// where they are doubled and one more escapes the quote; trailing backslashes are doubled so
    /// they don't escape the closing quote. Example: a\"b becomes "a\\\"b", c\ becomes "c\\", and
    /// null becomes "".
    /// </summary>
    private static string QuoteArgument(string? value)
    {
        var builder = new System.Text.StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value ?? string.Empty)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }

            builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(character);
            backslashes = 0;
        }

        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Captures the thread's last Win32 error when the failure is reported; UserSid is empty.
    /// </summary>
    private static CompatibilityAgentLaunchResult Failed(CompatibilityLaunchDecision decision)
        => new(
            null,
            decision,
            Marshal.GetLastWin32Error(),
            string.Empty);
}
