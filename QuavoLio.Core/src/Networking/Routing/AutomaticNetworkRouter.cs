/*
 * Chooses between the direct route and its alternative by running timed probe assessments, and
 * rewrites request hosts to the store's effective route when enabled and not in shadow mode. Host
 * events (start, sleep and wake, availability, path and proxy changes, query leases) update state
 * under one lock and call ScheduleLocked, which either arms a timer of at most 60 seconds or
 * starts one background evaluation; nothing is scheduled before Start and a true SetAvailability.
 * A one-slot semaphore keeps background and manual evaluations from overlapping. Generation
 * counters captured when an assessment begins let sleep, network changes and disposal interrupt it
 * mid-flight. The delegating handler applies the rewrite per request and records the route used by
 * stream POSTs.
 */
using System.Net.Http;

namespace QuavoLio.Core.Networking.Routing;

public sealed class AutomaticNetworkRouter : IAsyncDisposable
{
    private readonly NetworkRouteStore store;
    private readonly Func<CancellationToken, Task<INetworkProbeSession>> makeSession;
    private readonly TimeProvider timeProvider;
    private readonly Func<double> clock;
    private readonly Func<double> random;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Action<string>? log;
    /// <summary>
    /// Guards every mutable field below; workGate separately serializes whole evaluations.
    /// </summary>
    private readonly object gate = new();
    private readonly SemaphoreSlim workGate = new(1, 1);
    /// <summary>
    /// Ids of open query leases; a non-empty set at send time marks a probe sample as overlapped.
    /// </summary>
    private readonly HashSet<Guid> queries = [];
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationToken lifetimeToken;
    private CancellationTokenSource? timerCancellation;
    private CancellationTokenSource? operationCancellation;
    /// <summary>
    /// Non-null while a background evaluation runs, so ScheduleLocked neither arms a timer nor
    /// starts a second run.
    /// </summary>
    private Task? work;
    private INetworkProbeSession? activeSession;
    private NetworkEgress? pathEgress;
    private bool started;
    private bool disposed;
    private bool asleep;
    private bool online;
    private bool restricted;
    /// <summary>
    /// networkGeneration is bumped by connection changes, sleepGeneration by those and by sleep,
    /// queryGeneration by each new lease; an assessment compares snapshots against them after every
    /// await.
    /// </summary>
    private int networkGeneration;
    private int sleepGeneration;
    private int queryGeneration;

    public AutomaticNetworkRouter(
        NetworkRouteStore store,
        Func<CancellationToken, Task<INetworkProbeSession>> makeSession,
        bool enabled = true,
        bool shadow = false,
        TimeProvider? timeProvider = null,
        Func<double>? clock = null,
        Func<double>? random = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<string>? log = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.makeSession = makeSession ?? throw new ArgumentNullException(nameof(makeSession));
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.clock = clock ?? SystemSeconds;
        this.random = random ?? Random.Shared.NextDouble;
        this.delay = delay ?? SystemDelay;
        this.log = log;
        Enabled = enabled;
        Shadow = shadow;
        lifetimeToken = lifetime.Token;
    }

    public bool Enabled { get; }

    public bool Shadow { get; }

    public int ActiveQueryCount
    {
        get
        {
            lock (gate) return queries.Count;
        }
    }

    public NetworkRoute EffectiveRoute => store.Read().EffectiveRoute;

    private double Now => store.ObserveTime(clock());

    /// <summary>
    /// Shadow mode still lets assessments run, but requests keep their original host.
    /// </summary>
    public Uri RoutedUri(Uri uri)
    {
        return Enabled && !Shadow
            ? NetworkRoutes.ReplacingHost(EffectiveRoute, uri)
            : uri;
    }

    public IDisposable BeginQuery()
    {
        lock (gate)
        {
            var id = Guid.NewGuid();
            // After disposal the lease is returned untracked, so disposing it finds no id in
            // EndQuery and does nothing.
            if (disposed) return new QueryLease(this, id);
            queries.Add(id);
            // Lets a probe detect a query that started and also ended while the probe was in
            // flight, which the count alone would miss.
            queryGeneration++;
            ScheduleLocked();
            return new QueryLease(this, id);
        }
    }

    private void EndQuery(Guid id)
    {
        lock (gate)
        {
            if (!queries.Remove(id)) return;
            ScheduleLocked();
        }
    }

    public void Start()
    {
        lock (gate)
        {
            if (started || disposed || !Enabled) return;
            started = true;
            var now = Now;
            // Clears any InProgress flag left in the store and makes the first assessment due
            // three seconds after start.
            store.Update(state =>
            {
                state.InProgress = false;
                state.CompletedAt = null;
                state.NextEvaluation = now + 3;
            });
            Emit($"startup preferred={store.Read().Preferred} recheck_pending=true");
            ScheduleLocked();
        }
    }

    public void ConnectionModeChanged()
    {
        lock (gate)
        {
            if (disposed) return;
            // Bumping both generations makes any running assessment fail its next check as
            // Interrupted; the cancel and dispose unblock an awaited probe right away.
            sleepGeneration++;
            networkGeneration++;
            operationCancellation?.Cancel();
            activeSession?.Dispose();
            var due = Now + 3;
            store.Update(state =>
            {
                state.CompletedAt = null;
                state.NextEvaluation = due;
                state.UploadBackoff.NetworkChanged();
            });
            Emit("network_changed recheck_pending=true");
            ScheduleLocked();
        }
    }

    public void ProxySettingsChanged(NetworkConnectionMode mode)
    {
        // Proxy changes in other modes do not trigger a recheck.
        if (mode == NetworkConnectionMode.System) ConnectionModeChanged();
    }

    public void WifiNetworkChanged(string? interfaceId)
    {
        lock (gate)
        {
            // With no recorded path, PhysicalInterface is null, so a null interfaceId still counts
            // as a match and triggers a recheck.
            if (pathEgress?.PhysicalInterface == interfaceId) ConnectionModeChanged();
        }
    }

    public void NetworkPathChanged(NetworkEgress? egress, NetworkConnectionMode mode)
    {
        lock (gate)
        {
            if (egress is null) return;
            var old = pathEgress;
            pathEgress = egress;
            // The first reported egress is only recorded, since there is nothing to compare it
            // against.
            if (old is null) return;
            // In Direct mode only a change of physical interface counts; in other modes any
            // difference under the egress type's != operator does.
            var changed = mode == NetworkConnectionMode.Direct
                ? old.PhysicalInterface != egress.PhysicalInterface
                : old != egress;
            if (changed) ConnectionModeChanged();
        }
    }

    public void SetAvailability(bool online, bool restricted)
    {
        lock (gate)
        {
            this.online = online;
            this.restricted = restricted;
            ScheduleLocked();
        }
    }

    /// <summary>
    /// Unlike ConnectionModeChanged this leaves networkGeneration alone, so an interrupted run
    /// still updates the store's next-evaluation time in its failure handler.
    /// </summary>
    public void WillSleep()
    {
        lock (gate)
        {
            asleep = true;
            sleepGeneration++;
            timerCancellation?.Cancel();
            operationCancellation?.Cancel();
            activeSession?.Dispose();
        }
    }

    public void DidWake()
    {
        lock (gate)
        {
            asleep = false;
            ScheduleLocked();
        }
    }

    /// <summary>
    /// Callers must hold gate.
    /// </summary>
    private void ScheduleLocked()
    {
        if (!started || disposed || work is not null) return;
        // Any existing timer is always dropped first, so at most one timer is pending.
        timerCancellation?.Cancel();
        timerCancellation?.Dispose();
        timerCancellation = null;
        if (asleep || !online || restricted) return;
        var now = Now;
        var state = store.Read();
        // The later of the scheduled time and the backoff wins: NextEvaluation now+3 with uploads
        // allowed at now+120 gives due now+120.
        var due = Math.Max(state.NextEvaluation, state.UploadAllowedAt(now));
        // A non-finite due time leaves nothing scheduled until another event calls ScheduleLocked.
        if (!double.IsFinite(due)) return;
        if (due > now)
        {
            var source = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
            timerCancellation = source;
            // Capping at 60 seconds splits long waits into repeated passes that each re-read the
            // store; the now+120 example waits 60, re-enters, then waits the remaining time.
            _ = WaitToScheduleAsync(TimeSpan.FromSeconds(Math.Min(due - now, 60)), source.Token);
            return;
        }
        work = Task.Run(RunScheduledAsync);
    }

    private async Task WaitToScheduleAsync(TimeSpan duration, CancellationToken token)
    {
        try
        {
            await delay(duration, token).ConfigureAwait(false);
            // Guards against an injected delay that completes even though its token was cancelled.
            token.ThrowIfCancellationRequested();
            lock (gate) ScheduleLocked();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RunScheduledAsync()
    {
        try
        {
            await RunExclusiveAsync(EvaluateCoreAsync, lifetimeToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clearing work before rescheduling is required, because ScheduleLocked returns early
            // while work is set.
            lock (gate)
            {
                work = null;
                ScheduleLocked();
            }
        }
    }

    /// <summary>
    /// Shares workGate with background runs; it still does nothing unless an evaluation is due and
    /// the store accepts it.
    /// </summary>
    public Task EvaluateAsync(CancellationToken cancellationToken = default)
    {
        return RunExclusiveAsync(EvaluateCoreAsync, cancellationToken);
    }

    private async Task RunExclusiveAsync(
        Func<CancellationToken, Task> action,
        CancellationToken token)
    {
        // When disabled, both manual and scheduled evaluation are no-ops.
        if (!Enabled) return;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token, lifetimeToken);
        // Cancellation while waiting throws before the try, so the semaphore is not released
        // without having been acquired.
        await workGate.WaitAsync(wait.Token).ConfigureAwait(false);
        // A separate source lets ConnectionModeChanged, WillSleep and DisposeAsync cancel just
        // this run through operationCancellation.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(wait.Token);
        try
        {
            lock (gate)
            {
                // Returning here still runs the finally, which releases the semaphore.
                if (disposed) return;
                operationCancellation = operation;
            }
            await action(operation.Token).ConfigureAwait(false);
        }
        finally
        {
            lock (gate)
            {
                // Disposes any session a cancelled probe left behind.
                activeSession?.Dispose();
                activeSession = null;
                if (ReferenceEquals(operationCancellation, operation)) operationCancellation = null;
            }
            workGate.Release();
        }
    }

    private async Task EvaluateCoreAsync(CancellationToken cancellationToken)
    {
        int generation;
        int network;
        NetworkRoute original;
        lock (gate)
        {
            if (disposed || cancellationToken.IsCancellationRequested ||
                !online || asleep || restricted) return;
            var now = Now;
            // Proceeds only when the evaluation is due and the store's BeginAssessment accepts the
            // update.
            if (store.Read().NextEvaluation > now ||
                !store.Update(state => state.BeginAssessment(now)))
                return;

            // Without writable storage the in-progress flag is reset and no probes are sent.
            if (!store.IsWritable)
            {
                store.Update(state => state.InProgress = false);
                Emit("assessment_stopped reason=storage_unavailable");
                return;
            }

            // Snapshots taken under the lock; CheckCurrentLocked compares them after each await.
            generation = sleepGeneration;
            network = networkGeneration;
            original = store.Read().Preferred;
        }

        var start = timeProvider.GetTimestamp();
        // The same 35 second limit is also checked by elapsed time in ReadyAsync and
        // CheckCurrentLocked.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(35), timeProvider);
        using var probeCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            deadline.Token);
        // When the deadline fires, disposing the current session unblocks a SendAsync that ignores
        // the token.
        using var cancellationRegistration = deadline.Token.Register(CloseActiveSession);
        var token = probeCancellation.Token;
        // A random pick sets the order, and round two reverses it: starting with Direct gives
        // Direct, other; other, Direct; Direct, other, up to six requests.
        var firstRequest = random() < 0.5
            ? NetworkRoute.Direct
            : NetworkRoute.Cloudflare;
        var votes = new List<RoundVerdict>();
        var requestCount = 0;
        try
        {
            for (var index = 0; index < 3; index++)
            {
                var samples = new List<RouteProbeSample>();
                var ambiguous = new HashSet<NetworkRoute>();
                var first = index == 1 ? NetworkRoutes.Other(firstRequest) : firstRequest;
                var requests = new[] { first, NetworkRoutes.Other(first) };
                foreach (var request in requests)
                {
                    // Polls every 250 ms until online, unrestricted and past the store's
                    // ServerAllowedAt.
                    await ReadyAsync(start, generation, token).ConfigureAwait(false);
                    var created = await makeSession(token).ConfigureAwait(false);
                    try
                    {
                        int queryGenerationSnapshot;
                        bool overlapped;
                        lock (gate)
                        {
                            // Rechecked after the session await; on interruption the outer finally
                            // still disposes the new session.
                            CheckCurrentLocked(start, generation, network, token);
                            activeSession = created;
                            queryGenerationSnapshot = queryGeneration;
                            // A query open at send time or begun before the reply (see the
                            // generation comparison below) marks the sample as overlapped.
                            overlapped = queries.Count > 0;
                        }
                        requestCount++;
                        try
                        {
                            var sample = await created.SendAsync(request, token).ConfigureAwait(false);
                            lock (gate)
                            {
                                sample = sample with
                                {
                                    OverlappedQuery = overlapped || queryGenerationSnapshot != queryGeneration,
                                };
                            }
                            samples.Add(sample);
                            Emit(
                                $"probe round={index + 1}/3 request={requestCount}/6 route={request} " +
                                $"connection={sample.Connection} query_overlap={sample.OverlappedQuery.ToString().ToLowerInvariant()}");
                        }
                        catch (RouteProbeException error)
                            when (error.Kind == RouteProbeFailureKind.Unreachable)
                        {
                            ambiguous.Add(request);
                            Emit($"probe route={request} result=unreachable");
                        }
                        finally
                        {
                            lock (gate)
                            {
                                if (ReferenceEquals(activeSession, created)) activeSession = null;
                            }
                        }
                        lock (gate)
                        {
                            // Checked after every request so a result gathered across a sleep or
                            // network change is never recorded.
                            CheckCurrentLocked(start, generation, network, token);
                        }
                    }
                    finally
                    {
                        created?.Dispose();
                    }
                }
                votes.Add(NetworkRoutePolicy.Verdict(samples, ambiguous));
                // The policy may end early, so fewer than three rounds and six requests can occur.
                if (NetworkRoutePolicy.Finished(votes)) break;
            }

            lock (gate)
            {
                CheckCurrentLocked(start, generation, network, token);
                var now = Now;
                store.Update(state =>
                {
                    // The previous preference is passed to Choice along with the round verdicts.
                    state.Preferred = NetworkRoutePolicy.Choice(votes, original);
                    state.CompletedAt = now;
                    // Next assessment in 24 hours plus up to 6 hours of jitter: random 0.5 gives
                    // 86400 + 10800 = 97200 seconds.
                    state.NextEvaluation = now + 86400 + random() * 21600;
                    state.UploadBackoff = new RouteBackoff();
                    state.InProgress = false;
                });
                Emit($"assessment_complete preferred={store.Read().Preferred} votes={votes.Count} requests={requestCount}/6");
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            var failure = Failure(error);
            lock (gate)
            {
                var now = Now;
                store.Update(state =>
                {
                    state.InProgress = false;
                    // Retry-after can only push the allowed time later, never earlier.
                    if (failure.RetryAfterSeconds > 0)
                        state.UploadBackoff.RetryAfterUntil = Math.Max(
                            state.UploadBackoff.RetryAfterUntil,
                            now + failure.RetryAfterSeconds);
                    // After a network change ConnectionModeChanged has already set the next due
                    // time and updated the backoff, so they are left as they are.
                    if (network != networkGeneration) return;
                    if (failure.Kind == RouteProbeFailureKind.Interrupted)
                        state.NextEvaluation = Math.Max(state.NextEvaluation, now + 30);
                    else
                        state.UploadBackoff.Fail(
                            failure,
                            now,
                            random() * 0.2);
                });
                Emit($"assessment_stopped reason={failure.Kind} requests={requestCount}/6");
            }
        }
    }

    /// <summary>
    /// Sleep is detected through sleepGeneration, which WillSleep bumps.
    /// </summary>
    private void CheckCurrentLocked(long start, int generation, int network, CancellationToken token)
    {
        if (disposed || generation != sleepGeneration || network != networkGeneration ||
            token.IsCancellationRequested ||
            timeProvider.GetElapsedTime(start).TotalSeconds >= 35)
            throw new RouteProbeException(RouteProbeFailureKind.Interrupted);
    }

    private async Task ReadyAsync(long start, int generation, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                // Unlike CheckCurrentLocked this does not compare networkGeneration; that
                // comparison happens right after the session is created.
                if (disposed || asleep || generation != sleepGeneration ||
                    timeProvider.GetElapsedTime(start).TotalSeconds >= 35)
                    throw new RouteProbeException(RouteProbeFailureKind.Interrupted);
                if (online && !restricted && Now >= store.Read().ServerAllowedAt) break;
            }
            await delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the session under the lock but disposes it outside, from the deadline callback.
    /// </summary>
    private void CloseActiveSession()
    {
        INetworkProbeSession? session;
        lock (gate) session = activeSession;
        session?.Dispose();
    }

    /// <summary>
    /// Probe exceptions pass through unchanged; cancellations become Interrupted and anything else
    /// becomes Contract with the original attached.
    /// </summary>
    private static RouteProbeException Failure(Exception error)
    {
        return error as RouteProbeException ?? new RouteProbeException(
            error is OperationCanceledException
                ? RouteProbeFailureKind.Interrupted
                : RouteProbeFailureKind.Contract,
            error: error);
    }

    private void Emit(string message)
    {
        try
        {
            // Logger exceptions are swallowed so logging cannot break scheduling or code holding
            // the lock.
            log?.Invoke("[routing] " + message);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? completion;
        lock (gate)
        {
            // Disposal runs once; later calls return immediately.
            if (disposed) return;
            disposed = true;
            started = false;
            queries.Clear();
            lifetime.Cancel();
            timerCancellation?.Cancel();
            operationCancellation?.Cancel();
            activeSession?.Dispose();
            completion = work;
        }
        // Awaits the background run, whose finally sees disposed and schedules nothing more.
        if (completion is not null) await completion.ConfigureAwait(false);
        // Acquiring and releasing the semaphore waits out any manual EvaluateAsync still running
        // before the lifetime source is disposed.
        await workGate.WaitAsync().ConfigureAwait(false);
        workGate.Release();
        timerCancellation?.Dispose();
        lifetime.Dispose();
    }

    private double SystemSeconds()
    {
        // Unix time in seconds with millisecond resolution, read from the same TimeProvider used
        // for deadlines.
        return timeProvider.GetUtcNow().ToUnixTimeMilliseconds() / 1000d;
    }

    private Task SystemDelay(TimeSpan duration, CancellationToken token)
    {
        return Task.Delay(duration, timeProvider, token);
    }

    private sealed class QueryLease(AutomaticNetworkRouter owner, Guid id) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls end the query only once.
            if (Interlocked.Exchange(ref disposed, 1) == 0) owner.EndQuery(id);
        }
    }
}

public sealed class AutomaticRoutingHandler(
    AutomaticNetworkRouter router,
    HttpMessageHandler inner) : DelegatingHandler(inner)
{
    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var original = request.RequestUri;
        // Only absolute URIs are rewritten; relative ones pass through unchanged.
        if (original is { IsAbsoluteUri: true }) request.RequestUri = router.RoutedUri(original);
        // Matched after rewriting, so the recorded route reflects the host actually used.
        var route = NetworkRoutes.Matching(request.RequestUri);
        if (request.Method == HttpMethod.Post &&
            request.RequestUri?.AbsolutePath.EndsWith("/stream", StringComparison.Ordinal) == true)
        {
            // A host that matches neither route is recorded as Unknown.
            var origin = route switch
            {
                NetworkRoute.Direct => QuavoLio.Core.Analytics.AnalyticsRouting.Direct,
                NetworkRoute.Cloudflare => QuavoLio.Core.Analytics.AnalyticsRouting.Cloudflare,
                _ => QuavoLio.Core.Analytics.AnalyticsRouting.Unknown,
            };
            QuavoLio.Core.Analytics.TranslationAnalyticsScope.RecordRouting(origin);
        }
        return base.SendAsync(request, cancellationToken);
    }
}
