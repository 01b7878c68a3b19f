/*
 * Exception pairing a failure kind and an optional HTTP status code with its message and inner
 * exception, so callers can branch on the kind instead of the text.
 */
using System.Net;

namespace QuavoLio.Core.Membership;

/// <summary>
/// Contextual status failure.
/// </summary>
public sealed class MembershipStatusApiException : Exception
{
    public MembershipStatusApiException(
        MembershipStatusFailureKind kind,
        string message,
        HttpStatusCode? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        // Stays null unless the caller passes a status code.
        StatusCode = statusCode;
    }

    public MembershipStatusFailureKind Kind { get; }
    public HttpStatusCode? StatusCode { get; }
}
