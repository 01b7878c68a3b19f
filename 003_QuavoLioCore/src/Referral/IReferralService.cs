namespace QuavoLio.Core.Referral;

public enum ReferralFailureKind
{
    Unauthenticated,
    InvalidResponse,
    RateLimited,
    Unavailable,
    Http,
    Auth,
    Network
}

public interface IReferralService
{
    Task<ReferralCode> FetchCodeAsync(
        CancellationToken cancellationToken);
}
