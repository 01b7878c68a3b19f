/*
 * Route, verdict and probe enums, a route-state store that reads and writes JSON text, and a
 * disposable probe session that returns one sample per call.
 */
namespace QuavoLio.Core.Networking.Routing;

public enum RoundVerdict
{
    Direct,
    Cloudflare,
    Neutral
}

public enum NetworkRoute
{
    Direct,
    Cloudflare
}

public enum ProbeConnection
{
    Cold,
    Warm,
    Unknown
}

public interface INetworkRouteStateStorage
{
    /// <summary>
    /// The result is nullable, so callers must handle null.
    /// </summary>
    string? Read();
    void Write(string json);
}

public interface INetworkProbeSession : IDisposable
{
    Task<RouteProbeSample> SendAsync(
        NetworkRoute route,
        CancellationToken cancellationToken);
}

public enum RouteProbeFailureKind
{
    Interrupted,
    Service,
    Contract,
    Metrics,
    Unreachable
}
