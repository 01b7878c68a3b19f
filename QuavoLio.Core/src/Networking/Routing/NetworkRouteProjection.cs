/*
 * Carries a probe failure's kind and its Retry-After delay in seconds, defaulting to 0, with the
 * causing exception as the inner one; RouteProbeSample records one measured route's timing,
 * protocol and byte counts.
 */
namespace QuavoLio.Core.Networking.Routing;

public sealed class RouteProbeException(RouteProbeFailureKind kind, double retryAfter = 0, Exception? error = null) : Exception(null, error)
{
    public RouteProbeFailureKind Kind { get; } = kind;
    public double RetryAfterSeconds { get; } = retryAfter;
    public bool IsContract => Kind == RouteProbeFailureKind.Contract;
}

public sealed record RouteProbeSample(NetworkRoute Route, ProbeConnection Connection, double Milliseconds, bool TimedOut,
    string ProtocolName = "unknown", long SentBytes = 0, long ReceivedBytes = 0, int Transactions = 1, bool OverlappedQuery = false);
