/*
 * Holds a referral invitation code with its Chinese and English links and reward days, plus a
 * check that these are usable, and the exception that carries a referral failure's kind, optional
 * HTTP status and retry delay.
 */
using System.Net;

namespace QuavoLio.Core.Referral;

public sealed record ReferralInvitationUrls(string Zh, string En);

public sealed record ReferralCode(
    string InvitationCode,
    ReferralInvitationUrls InvitationUrls,
    int RewardDays,
    IReadOnlyDictionary<string, int>? RewardDaysByTier)
{
    /// <summary>
    /// Valid needs a non-blank code, both links absolute http or https URIs, and zero or more
    /// reward days; RewardDaysByTier is not checked.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(InvitationCode)
        && IsLink(InvitationUrls.Zh)
        && IsLink(InvitationUrls.En)
        && RewardDays >= 0;

    private static bool IsLink(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http";
}

public sealed class ReferralApiException(
    ReferralFailureKind kind,
    string message,
    HttpStatusCode? statusCode = null,
    int? retryAfterSeconds = null,
    Exception? inner = null) : Exception(message, inner)
{
    public ReferralFailureKind Kind { get; } = kind;
    public HttpStatusCode? StatusCode { get; } = statusCode;
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}
