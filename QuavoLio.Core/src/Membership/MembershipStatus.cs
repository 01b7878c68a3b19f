/*
 * Membership state, plan, quota and failure enums, a status fetch contract, and a plan record.
 */
namespace QuavoLio.Core.Membership;

public enum MembershipLiteState
{
    None,
    Active,
    Paused
}

public enum MembershipPlanCode
{
    Free,
    Lite,
    Pro,
    Seed
}

public enum MembershipQuotaMode
{
    Metered,
    Unlimited
}

public enum MembershipStatusFailureKind
{
    Unauthenticated,
    InvalidResponse,
    Http,
    Auth,
    Network
}

public interface IMembershipStatusService
{
    Task<MembershipStatus> FetchStatusAsync(
        CancellationToken cancellationToken);
}

/// <summary>
/// As a positional record, two plans are equal when their Code values are equal.
/// </summary>
public sealed record MembershipPlan(MembershipPlanCode Code);
