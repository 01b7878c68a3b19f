/*
 * Referral failure kinds and a code fetch contract; Unauthenticated is 0, the default.
 */
namespace QuavoLio.Core.Referral;

public enum ReferralFailureKind
{
    Unauthenticated,
    InvalidResponse,
    RateLimited,
    Unavailable,
    Http,
    Auth,
    Network,
    Timeout
}

public interface IReferralService
{
    Task<ReferralCode> FetchCodeAsync(
        CancellationToken cancellationToken);
}
