/*
 * Classifies a foreground token against the agent token as Unsupported, Ordinary or
 * ElevatedEligible.
 */
namespace QuavoLio.Compatibility.Platform;

public static class CompatibilityForegroundPolicy
{
    public static ForegroundDisposition Decide(
        CompatibilityTokenSnapshot agent,
        CompatibilityTokenSnapshot foreground)
    {
        // An ineligible agent, a non-interactive or system foreground, a missing integrity level,
        // another session, or a differing user SID (compared case-sensitively) all give
        // Unsupported.
        if (!IsEligibleAgent(agent) ||
            !foreground.IsInteractive ||
            foreground.IsSystem ||
            foreground.IntegrityRid <= 0 ||
            foreground.SessionId != agent.SessionId ||
            string.IsNullOrWhiteSpace(foreground.UserSid) ||
            !foreground.UserSid.Equals(agent.UserSid, StringComparison.Ordinal))
            return ForegroundDisposition.Unsupported;

        // A foreground below High integrity is Ordinary whatever its elevation flag.
        if (foreground.IntegrityRid < CompatibilityIntegrity.High)
            return ForegroundDisposition.Ordinary;
        // ElevatedEligible therefore needs High <= rid < System and the elevated flag; for
        // example, a High token without elevation is Unsupported.
        if (foreground.IntegrityRid >= CompatibilityIntegrity.System ||
            !foreground.IsElevated)
            return ForegroundDisposition.Unsupported;
        return ForegroundDisposition.ElevatedEligible;
    }

    private static bool IsEligibleAgent(CompatibilityTokenSnapshot agent) =>
        agent.SessionId > 0 &&
        agent.IntegrityRid >= CompatibilityIntegrity.High &&
        agent.IntegrityRid < CompatibilityIntegrity.System &&
        agent.IsElevated &&
        agent.IsInteractive &&
        !agent.IsSystem &&
        !string.IsNullOrWhiteSpace(agent.UserSid);
}
