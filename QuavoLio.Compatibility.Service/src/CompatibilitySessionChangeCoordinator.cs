/*
 * Turns a session change kind, plus the expected and observed user SIDs, into flags that say what
 * to stop, close, recover or keep for that session.
 */
using Platform = QuavoLio.Compatibility.Platform;

namespace QuavoLio.Compatibility.Service;

internal readonly record struct CompatibilitySessionChangeDecision(
    bool StopTriggerAcceptance,
    bool CancelGeneration,
    bool ClosePresentation,
    bool TerminateAgent,
    bool RecoverMediumOwnership,
    bool ReuseAgent);

internal static class CompatibilitySessionChangeCoordinator
{
    public static CompatibilitySessionChangeDecision Decide(
        CompatibilitySessionChangeKind kind,
        string expectedUserSid,
        string? observedUserSid)
    {
        // A null, empty or whitespace expected SID throws; the observed SID may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedUserSid);
        if (kind is CompatibilitySessionChangeKind.RemoteConnect or CompatibilitySessionChangeKind.ConsoleConnect)
        {
            bool sameSid = expectedUserSid.Equals(observedUserSid, StringComparison.Ordinal);
            // On connect, an ordinal SID match sets only ReuseAgent; a mismatch or null observed
            // SID sets the other five flags and clears ReuseAgent.
            return new(!sameSid, !sameSid, !sameSid, !sameSid, !sameSid, sameSid);
        }
        // Every other kind stops triggers, cancels generation and closes presentation; only Logoff
        // also terminates the agent and recovers medium ownership.
        bool terminate = kind == CompatibilitySessionChangeKind.Logoff;
        return new(
            StopTriggerAcceptance: true,
            CancelGeneration: true,
            ClosePresentation: true,
            TerminateAgent: terminate,
            RecoverMediumOwnership: terminate,
            ReuseAgent: false);
    }
}
