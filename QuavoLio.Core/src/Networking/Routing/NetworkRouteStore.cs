using System.Text.Json;

namespace QuavoLio.Core.Networking.Routing;

public sealed record NetworkRoutingEnvironmentSnapshot(NetworkEgress? Egress, bool Online, bool Restricted);

/// <summary>Exponential backoff of probe uploads, and the server's own Retry-After.</summary>
public sealed class RouteBackoff
{
    public int Failures { get; set; }
    public double FailedUntil { get; set; }
    public double RetryAfterUntil { get; set; }

    /// <summary>30 s after the first failure, doubling up to an hour, stretched by the jitter.</summary>
    public void Fail(RouteProbeException failure, double now, double jitter)
    {
        Failures++;
        var seconds = Math.Min(30 * Math.Pow(2, Failures - 1), 3600) * (1 + jitter);
        FailedUntil = Math.Max(FailedUntil, now + Math.Max(seconds, failure.RetryAfterSeconds));
    }

    /// <summary>A new network starts its failure count again; the server's Retry-After stays.</summary>
    public void NetworkChanged()
    {
        Failures = 0;
        FailedUntil = 0;
    }
}

/// <summary>The persisted routing decision; times are Unix seconds.</summary>
public sealed class NetworkRouteState
{
    public NetworkRoute Preferred { get; set; } = NetworkRoute.Direct;
    public double NextEvaluation { get; set; }
    public double? CompletedAt { get; set; }
    public bool InProgress { get; set; }
    public double LastObservedTime { get; set; }
    public RouteBackoff UploadBackoff { get; set; } = new();

    public NetworkRoute EffectiveRoute => Preferred;

    public double ServerAllowedAt => UploadBackoff.RetryAfterUntil;

    public double UploadAllowedAt(double now) =>
        Math.Max(now, Math.Max(UploadBackoff.FailedUntil, UploadBackoff.RetryAfterUntil));

    public bool BeginAssessment(double now)
    {
        if (InProgress || now < UploadAllowedAt(now)) return false;
        InProgress = true;
        return true;
    }
}

/// <summary>Keeps the routing state in memory and writes every change through to its storage.</summary>
public sealed class NetworkRouteStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly INetworkRouteStateStorage storage;
    private readonly object gate = new();
    private NetworkRouteState state;

    public NetworkRouteStore(INetworkRouteStateStorage storage)
    {
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
        state = Load(storage);
    }

    public bool IsWritable { get; private set; } = true;

    public NetworkRouteState Read()
    {
        lock (gate) return Copy(state);
    }

    public void Update(Action<NetworkRouteState> change) => Update(next =>
    {
        change(next);
        return true;
    });

    /// <summary>Applies the change and stores it; returns what the change returned.</summary>
    public bool Update(Func<NetworkRouteState, bool> change)
    {
        lock (gate)
        {
            var next = Copy(state);
            var result = change(next);
            state = next;
            try
            {
                storage.Write(JsonSerializer.Serialize(next, JsonOptions));
                IsWritable = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                IsWritable = false;
            }
            return result;
        }
    }

    /// <summary>A clock that runs backwards never takes stored times back with it.</summary>
    public double ObserveTime(double now)
    {
        lock (gate)
        {
            if (now > state.LastObservedTime) state.LastObservedTime = now;
            return state.LastObservedTime;
        }
    }

    private static NetworkRouteState Load(INetworkRouteStateStorage storage)
    {
        try
        {
            return storage.Read() is { } json
                ? JsonSerializer.Deserialize<NetworkRouteState>(json, JsonOptions) ?? new()
                : new();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    private static NetworkRouteState Copy(NetworkRouteState value) => new()
    {
        Preferred = value.Preferred,
        NextEvaluation = value.NextEvaluation,
        CompletedAt = value.CompletedAt,
        InProgress = value.InProgress,
        LastObservedTime = value.LastObservedTime,
        UploadBackoff = new RouteBackoff
        {
            Failures = value.UploadBackoff.Failures,
            FailedUntil = value.UploadBackoff.FailedUntil,
            RetryAfterUntil = value.UploadBackoff.RetryAfterUntil
        }
    };
}

/// <summary>Turns probe rounds into votes, and votes into a preferred route.</summary>
public static class NetworkRoutePolicy
{
    /// <summary>The faster route wins a round when it is at least a fifth faster; an unreachable route loses.</summary>
    public static RoundVerdict Verdict(IReadOnlyCollection<RouteProbeSample> samples, IReadOnlySet<NetworkRoute> unreachable)
    {
        var usable = samples.Where(sample => !sample.TimedOut && !sample.OverlappedQuery).ToArray();
        var direct = usable.FirstOrDefault(sample => sample.Route == NetworkRoute.Direct);
        var relay = usable.FirstOrDefault(sample => sample.Route == NetworkRoute.Cloudflare);
        if (direct is not null && relay is not null)
        {
            if (direct.Milliseconds * 1.2 <= relay.Milliseconds) return RoundVerdict.Direct;
            if (relay.Milliseconds * 1.2 <= direct.Milliseconds) return RoundVerdict.Cloudflare;
            return RoundVerdict.Neutral;
        }
        if (direct is not null && unreachable.Contains(NetworkRoute.Cloudflare)) return RoundVerdict.Direct;
        if (relay is not null && unreachable.Contains(NetworkRoute.Direct)) return RoundVerdict.Cloudflare;
        return RoundVerdict.Neutral;
    }

    /// <summary>Two agreeing votes settle it; otherwise three rounds are run.</summary>
    public static bool Finished(IReadOnlyList<RoundVerdict> votes) =>
        votes.Count >= 3 || Majority(votes) is not null;

    public static NetworkRoute Choice(IReadOnlyList<RoundVerdict> votes, NetworkRoute original) =>
        Majority(votes) ?? original;

    private static NetworkRoute? Majority(IReadOnlyList<RoundVerdict> votes) =>
        votes.Count(vote => vote == RoundVerdict.Direct) >= 2 ? NetworkRoute.Direct
        : votes.Count(vote => vote == RoundVerdict.Cloudflare) >= 2 ? NetworkRoute.Cloudflare
        : null;
}
