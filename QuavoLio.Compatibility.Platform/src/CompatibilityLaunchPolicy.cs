/*
 * Decides whether a System service may launch an agent into a user's session. The checks run in a
 * fixed order and the first failure's code is returned, so a request that fails several checks
 * reports only the earliest one.
 */
namespace QuavoLio.Compatibility.Platform;

public static class CompatibilityLaunchPolicy
{
    public static CompatibilityLaunchDecision Decide(
        CompatibilityTokenSnapshot service,
        CompatibilityTokenSnapshot user,
        int requestedSessionId,
        bool protectedAgent,
        bool trustedPublisher,
        bool defaultDesktopAvailable)
    {
        // The service must sit in session 0 at System integrity or above, be elevated, and be
        // marked as system.
        if (service.SessionId != 0 ||
            service.IntegrityRid < CompatibilityIntegrity.System ||
            !service.IsElevated ||
            !service.IsSystem)
            return CompatibilityLaunchDecision.InvalidServiceIdentity;
        // Non-positive ids are rejected before the equality test, so requested 0 and user 0 give
        // InvalidSession rather than passing as equal.
        if (requestedSessionId <= 0 || user.SessionId <= 0)
            return CompatibilityLaunchDecision.InvalidSession;
        if (requestedSessionId != user.SessionId)
            return CompatibilityLaunchDecision.CrossSession;
        if (!user.HasLinkedAdministratorToken)
            return CompatibilityLaunchDecision.NoLinkedAdministratorToken;
        if (!user.IsInteractive)
            return CompatibilityLaunchDecision.NonInteractiveSession;
        if (!protectedAgent)
            return CompatibilityLaunchDecision.UnprotectedAgent;
        if (!trustedPublisher)
            return CompatibilityLaunchDecision.UntrustedPublisher;
        if (!defaultDesktopAvailable)
            return CompatibilityLaunchDecision.DefaultDesktopUnavailable;
        return CompatibilityLaunchDecision.Allowed;
    }
}
