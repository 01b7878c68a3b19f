/*
 * Runs the agent only when the current token passes the trust checks, then starts a session and
 * blocks on the headless lifetime until it ends.
 */
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

internal static class AgentRuntime
{
    public static int Run(CompatibilityAgentCommand command)
    {
        var current = WindowsTokenInspector.ReadCurrent();
        if (!IsTrusted(command, current)) return 1;

        WinRT.ComWrappersSupport.InitializeComWrappers();
        using var lifetime = new HeadlessAgentLifetime();
        using var session = new AgentRuntimeSession(command, current, lifetime);
        // A failed start returns 1, the same code as a failed trust check.
        if (!session.Start()) return 1;
        lifetime.Wait();
        // Returns whatever Environment.ExitCode holds once the wait finishes.
        return Environment.ExitCode;
    }

    internal static bool IsTrusted(CompatibilityAgentCommand command, CompatibilityTokenSnapshot current) =>
        current.SessionId == command.SessionId
        && current.IntegrityRid >= CompatibilityIntegrity.High
        && current.IsElevated
        && WindowsTokenInspector.IsDefaultDesktop()
        && CompatibilityPathPolicy.IsProtectedHost(Environment.ProcessPath ?? string.Empty);
}
