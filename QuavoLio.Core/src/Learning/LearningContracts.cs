using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Core.Learning;

/// <summary>
/// A learning operation's stable bearer identity plus its synchronous
/// current-account gate.
/// </summary>
public sealed record LearningAuthorizationContext(
    string? UserId,
    Func<bool> IsCurrent);

/// <summary>
/// Raised when a learning API call fails; carries the HTTP status when one
/// was received.
/// </summary>
public sealed class LearningApiException : Exception
{
    public LearningApiException(
        string message,
        HttpStatusCode? statusCode = null,
        Exception? inner = null)
        : base(message, inner) =>
        StatusCode = statusCode;

    public HttpStatusCode? StatusCode { get; }
}

/// <summary>
/// Pure classifier mapping an enrollment failure to its user-facing kind, in
/// priority order: Unauthenticated (401) > InvalidEntry (422) >
/// Network (transport failure) > InvalidResponse (2xx with a
/// malformed body) > Unavailable (any other learning API failure, or an unknown one).
/// Never throws, never reads the clipboard or secret store.
/// </summary>
public static class EnrollmentFailureClassifier
{
    public static EnrollmentFailureKind Classify(Exception error)
    {
        if (error is LearningApiException apiError)
        {
            switch (apiError.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    return EnrollmentFailureKind.Unauthenticated;
                case HttpStatusCode.UnprocessableEntity:
                    return EnrollmentFailureKind.InvalidEntry;
                default:
                    if (apiError.InnerException is HttpRequestException or IOException)
                    {
                        return EnrollmentFailureKind.Network;
                    }
                    if (apiError.InnerException is JsonException or NotSupportedException &&
                        apiError.StatusCode is { } s &&
                        (int)s is >= 200 and <= 299)
                    {
                        return EnrollmentFailureKind.InvalidResponse;
                    }
                    return EnrollmentFailureKind.Unavailable;
            }
        }

        if (error is HttpRequestException or IOException)
        {
            return EnrollmentFailureKind.Network;
        }

        return EnrollmentFailureKind.Unavailable;
    }
}
