/*
 * Runs one screen lookup at a time and keeps its overlay, pronunciation and audio playback
 * consistent as new triggers, retries and closes arrive. Each start, retry or close increments a
 * generation counter under lifecycleGate, cancels the previous token source and resets
 * pronunciation state. Async work checks its captured generation before publishing, so results
 * from a superseded lookup are dropped. Outcomes become immutable LookupState snapshots, delivered
 * through Publish and StateChanged and shown through the platform. Pronunciation fetches and
 * playback also carry an epoch and an intent counter, so only the newest request for the current
 * word can publish or keep audio playing. A retryable failure keeps its capture in a lease so that
 * a retry can rerun without capturing the screen again.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using QuavoLio.Core.Analytics;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Audio;
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Core.Lookup;

public sealed partial class LookupCoordinator : IAsyncDisposable
{
    readonly ILookupPlatform platform;
    readonly ILookupApiClient lookupClient;
    readonly IPronunciationApiClient? pronunciationClient;
    readonly IAudioPlayer? audioPlayer;
    readonly TimeProvider timeProvider;
    readonly IDiagnosticSink diagnosticSink;
    readonly IProductAnalytics productAnalytics;
    /// <summary>
    /// An empty launch or session id passed to the constructor is replaced with a fresh Guid, so
    /// diagnostics always carry non-empty ids.
    /// </summary>
    readonly Guid launchId;
    readonly Guid sessionId;
    /// <summary>
    /// Called at the start of StartAsync and RetryCoreAsync, and the returned scope stays open
    /// until the lookup run completes.
    /// </summary>
    readonly Func<IDisposable>? beginQuery;
    /// <summary>
    /// Guards generation changes, activeLookup, retryCapture and every pronunciation and playback
    /// field. The StateChanged handlers that Publish raises can run while this lock is held.
    /// </summary>
    readonly object lifecycleGate = new();
    /// <summary>
    /// Token source for the current lookup. It is replaced on every new generation and set to null
    /// on close, and pronunciationCancellation is linked to it.
    /// </summary>
    CancellationTokenSource? activeLookup;
    /// <summary>
    /// Lease holding the current generation's capture so a retryable failure can be rerun. It is
    /// cleared or disposed whenever the generation moves on, except by a retry.
    /// </summary>
    RetryCaptureLease? retryCapture;
    /// <summary>
    /// Incremented only inside lifecycleGate but read without the lock through CurrentGeneration. A
    /// published non-Idle state must carry the value it has at that moment.
    /// </summary>
    long currentGeneration;
    /// <summary>
    /// Last accepted snapshot; it changes only through Publish.
    /// </summary>
    public LookupState State { get; private set; } = LookupState.Idle;

    /// <summary>
    /// Only platform and lookupClient are required. Without a pronunciation client no pronunciation
    /// is fetched, and without an audio player RequestPronunciationAsync returns false.
    /// </summary>
    public LookupCoordinator(
        ILookupPlatform platform,
        ILookupApiClient lookupClient,
        IPronunciationApiClient? pronunciationClient = null,
        IAudioPlayer? audioPlayer = null,
        TimeProvider? timeProvider = null,
        IDiagnosticSink? diagnosticSink = null,
        Guid launchId = default,
        Guid sessionId = default,
        IProductAnalytics? productAnalytics = null,
        Func<string?>? englishPronunciationProvider = null,
        IPlaybackSessionTracker? playbackTracker = null,
        Func<IDisposable>? beginQuery = null)
    {
        this.platform = platform ?? throw new ArgumentNullException(nameof(platform));
        this.lookupClient = lookupClient ?? throw new ArgumentNullException(nameof(lookupClient));
        this.pronunciationClient = pronunciationClient;
        this.audioPlayer = audioPlayer;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.diagnosticSink = diagnosticSink ?? NullDiagnosticSink.Instance;
        this.productAnalytics = productAnalytics ?? NullProductAnalytics.Instance;
        this.launchId = launchId == Guid.Empty ? Guid.NewGuid() : launchId;
        this.sessionId = sessionId == Guid.Empty ? Guid.NewGuid() : sessionId;
        this.englishPronunciationProvider = englishPronunciationProvider;
        this.playbackTracker = playbackTracker;
        this.beginQuery = beginQuery;
    }

    readonly IPlaybackSessionTracker? playbackTracker;
    readonly Func<string?>? englishPronunciationProvider;
    /// <summary>
    /// Resolved pronunciations keyed by speed ("normal" or "slow"). Cleared by every pronunciation
    /// reset, so entries belong to one word and accent.
    /// </summary>
    readonly Dictionary<string, PronunciationResponse> pronunciationCache = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight fetches keyed by speed, so concurrent callers asking for the same speed await one
    /// shared task.
    /// </summary>
    readonly Dictionary<string, Task<PronunciationResponse>> pronunciationFetchTasks = new(StringComparer.Ordinal);
    int accentRevision;
    /// <summary>
    /// Generation for which LoadPronunciationAsync last started. PublishCompletionAsync reads it so
    /// it does not start a second automatic fetch for the same generation.
    /// </summary>
    long pronunciationFetchStartedGeneration;
    /// <summary>
    /// pronunciationCancellation is created lazily, linked to activeLookup, and cancelled on reset.
    /// playbackCancellation belongs to the one RequestPronunciationAsync call in flight.
    /// </summary>
    CancellationTokenSource? pronunciationCancellation, playbackCancellation;
    /// <summary>
    /// Bumped by each reset. Async pronunciation work captures it at the start and drops its result
    /// if it has since changed.
    /// </summary>
    long pronunciationEpoch;
    /// <summary>
    /// Bumped by each reset and by each playback request, so only the newest request may publish or
    /// keep its audio.
    /// </summary>
    long pronunciationIntent;
    /// <summary>
    /// Audio session id this coordinator started and still claims; 0 means none.
    /// </summary>
    long ownedPlaybackSession;
    /// <summary>
    /// True while a playback request is in flight; overlapping requests are rejected rather than
    /// queued.
    /// </summary>
    bool playbackPending;
    public int AccentRevision => Volatile.Read(ref accentRevision);

    /// <summary>
    /// The revision is bumped for every accent change. The visible state is rewritten only for a
    /// successful English word result: the old pronunciation URL was resolved for the previous
    /// accent, so it is dropped and the next playback starts again at normal speed.
    /// </summary>
    public void OnEnglishPronunciationChanged()
    {
        Interlocked.Increment(ref accentRevision);
        lock (lifecycleGate)
        {
            var state = State;
            if (state is not { Status: LookupStatus.Success, Response: { Entry: { } entry } } ||
                !entry.HasWordContent ||
                !EnglishPronunciationPolicy.IsEnglish(entry.PronunciationLang ?? entry.LookupLang))
            {
                return;
            }

            // Reset comes first so that in-flight fetches or playback for the old accent are
            // cancelled and their epoch is stale before the new snapshot is published.
            ResetPronunciationLocked();
            var normalizedEntry = entry with { PronunciationUrl = null };
            var normalized = state with
            {
                Response = state.Response! with { Entry = normalizedEntry },
                Pronunciation = new PronunciationState(PronunciationStatus.Ready),
                NextPronunciationSpeed = "normal"
            };
            // Read before Publish. With no active lookup the normalized state is still published,
            // but it is not shown on the platform.
            var cancellation = activeLookup?.Token;
            Publish(normalized);
            if (IsCurrent(normalized.Generation) && cancellation is { } token)
            {
                // Fire-and-forget: the show task is discarded while the gate is still held.
                _ = platform.ShowAsync(LookupPresentationMapper.Map(normalized), token);
            }
        }
    }

    /// <summary>
    /// Precedence: a non-blank value from the live provider, then the trigger context's value, then
    /// "en-US". The provider is called on every request, so a changed setting takes effect on the
    /// next fetch.
    /// </summary>
    string GetCurrentEnglishPronunciation(LookupState? state = null)
    {
        if (englishPronunciationProvider is not null)
        {
            var live = englishPronunciationProvider();
            if (!string.IsNullOrWhiteSpace(live))
            {
                return EnglishPronunciationPolicy.NormalizeAccent(live);
            }
        }

        if (state?.Context?.EnglishPronunciation is not null)
        {
            return EnglishPronunciationPolicy.NormalizeAccent(state.Context.EnglishPronunciation);
        }

        return "en-US";
    }

    public long CurrentGeneration => Interlocked.Read(ref currentGeneration);

    /// <summary>
    /// The lease is read under the lock only when the current failure is retryable, and its
    /// availability is checked after the lock is released. A lease that is no longer available is
    /// unlinked, but only if it is still the registered one, so a newer lease survives.
    /// </summary>
    public bool CanRetry
    {
        get
        {
            RetryCaptureLease? lease;
            lock (lifecycleGate)
            {
                lease = IsRetryable(State.Failure) ? retryCapture : null;
            }
            if (lease?.IsAvailable == true)
            {
                return true;
            }
            if (lease is not null)
            {
                ClearLeaseReference(lease);
            }
            return false;
        }
    }

    /// <summary>
    /// Raised synchronously by Publish on the publishing thread, sometimes while lifecycleGate is
    /// held.
    /// </summary>
    public event Action<LookupState>? StateChanged;

    /// <summary>
    /// Starts a new generation, publishes Capturing, captures the screen, updates the context from
    /// the capture, moves the image into a retry lease and runs the lookup. Cancellation of this
    /// generation's token becomes Interrupted. A CaptureException becomes a non-retryable error. An
    /// authorization change closes the overlay, and other exceptions propagate to the caller.
    /// </summary>
    public async Task StartAsync(LookupTriggerContext trigger)
    {
        // The query scope is disposed when this method returns, after RunLookupAsync has finished.
        using var query = beginQuery?.Invoke();
        var startedTimestamp = timeProvider.GetTimestamp();
        var operation = BeginGeneration();
        var context = trigger with { Generation = operation.Generation };
        RecordLookupTriggered();
        Publish(new LookupState(operation.Generation, LookupStatus.Capturing, context, null, null, null, null));
        WriteMilestone(DiagnosticMilestoneKind.CaptureStarted, operation.Generation, DiagnosticMilestoneSubsystem.Capture, DiagnosticMilestoneOutcome.Started);
        try
        {
            var capture = await platform.CaptureAsync(context, operation.Token);
            // A newer trigger or a close moved the generation during capture, so the image bytes
            // are zeroed and nothing is published.
            if (!IsCurrent(operation.Generation))
            {
                ClearCapture(capture);
                return;
            }
            // Capture values win only when meaningful: a blank monitor id or a DPI of 0 keeps the
            // trigger's value.
            context = context with
            {
                MonitorId = string.IsNullOrWhiteSpace(capture.MonitorId) ? context.MonitorId : capture.MonitorId,
                Dpi = capture.Dpi > 0 ? capture.Dpi : context.Dpi
            };
            var captureMicroseconds = ElapsedMicroseconds(startedTimestamp);
            WriteMilestone(DiagnosticMilestoneKind.CaptureCompleted, operation.Generation, DiagnosticMilestoneSubsystem.Capture, DiagnosticMilestoneOutcome.Succeeded, captureMicroseconds);
            // Only capture time is known here; the first-token and completion times are written as
            // 0.
            WriteTiming(operation.Generation, capture.Provider, context.Dpi, captureMicroseconds, 0, 0);
            // Null when the generation changed while the lease was being registered, or when the
            // lease could not produce a request; in both cases nothing more is published.
            var request = CreateRetryableRequest(context, capture);
            if (request is null)
            {
                return;
            }
            await RunLookupAsync(request, operation.Token, startedTimestamp, captureMicroseconds);
        }
        catch (TranslationAuthorizationChangedException)
        {
            await RetireAuthorizationAsync(operation.Generation);
        }
        catch (OperationCanceledException) when (operation.Token.IsCancellationRequested)
        {
            // Cancellation usually means a newer generation or a close took over, and that newer
            // state must not be overwritten with Interrupted.
            if (!IsCurrent(operation.Generation))
            {
                return;
            }
            Publish(new LookupState(operation.Generation, LookupStatus.Interrupted, context, null, null, null, null));
            WriteOutcome(operation.Generation, DiagnosticOutcome.Cancelled, DiagnosticErrorCategory.None, ElapsedMicroseconds(startedTimestamp));
            RecordLookupResult(context.TargetLanguage, null, "error", "lookup_cancelled", startedTimestamp, false, 0);
        }
        catch (CaptureException ex)
        {
            if (!IsCurrent(operation.Generation))
            {
                return;
            }
            // The code is "capture_" followed by the lowercased kind name.
            // LookupFailureKind.Capture is not in IsRetryable, so CanRetry stays false.
            var failure = new LookupFailure(
                LookupFailureKind.Capture,
                "capture_" + ex.Kind.ToString().ToLowerInvariant(),
                ex.Message,
                false);
            RecordLookupResult(context.TargetLanguage, null, "error", "capture_" + ex.Kind.ToString().ToLowerInvariant(), startedTimestamp, false, 0);
            await ShowAsync(
                new LookupState(operation.Generation, LookupStatus.Error, context, null, null, null, failure),
                operation.Token);
            WriteOutcome(operation.Generation, DiagnosticOutcome.Failed, DiagnosticErrorCategory.CaptureUnavailable, ElapsedMicroseconds(startedTimestamp));
        }
    }

    /// <summary>
    /// Retries regardless of which presentation the caller saw; RequestRetryAsync adds the
    /// presentation Guid check.
    /// </summary>
    public Task<bool> RetryAsync() => RetryCoreAsync(null);

    public Task<bool> RequestRetryAsync(Guid presentationGeneration) => RetryCoreAsync(presentationGeneration);

    /// <summary>
    /// Validation and the generation switch happen in one locked block. The lease builds the
    /// request for the next generation before that generation is committed. Unlike BeginGeneration,
    /// the lease is kept, so a failed retry can be retried again. Returns true once the lookup run
    /// finishes, whatever its outcome.
    /// </summary>
    async Task<bool> RetryCoreAsync(Guid? expectedGeneration)
    {
        LookupRequest? request;
        CancellationTokenSource? previous;
        CancellationTokenSource next;
        long startedTimestamp;
        lock (lifecycleGate)
        {
            if (expectedGeneration is { } expected && !MatchesPresentationGeneration(State, expected) ||
                !IsRetryable(State.Failure) ||
                retryCapture is not { } capture)
            {
                return false;
            }

            // The new generation is computed but not stored yet, so if the lease cannot create a
            // request, the current generation and displayed state stay as they are.
            var generation = currentGeneration + 1;
            if (!capture.TryCreateRequest(generation, out request))
            {
                // The lease can no longer supply a request, so the reference is dropped and
                // CanRetry reports false from now on.
                retryCapture = null;
                return false;
            }
            Interlocked.Exchange(ref currentGeneration, generation);
            next = new CancellationTokenSource();
            previous = activeLookup;
            activeLookup = next;
            ResetPronunciationLocked();
        }

        // Cancel runs registered callbacks synchronously. Doing it after the gate is released
        // keeps those callbacks out of the locked section.
        previous?.Cancel();
        previous?.Dispose();
        audioPlayer?.Stop();
        startedTimestamp = timeProvider.GetTimestamp();
        using var query = beginQuery?.Invoke();
        // The capture time is passed as 0 because a retry reuses the earlier capture.
        await RunLookupAsync(request, next.Token, startedTimestamp, 0);
        return true;
    }

    public Task<bool> RetryPronunciationAsync() => RetryPronunciationCoreAsync(null);

    /// <summary>
    /// The token comes from the active lookup, so the reload stops if the lookup is replaced or
    /// closed. It returns false when no successful word result with a pronunciation client exists.
    /// </summary>
    async Task<bool> RetryPronunciationCoreAsync(Guid? expectedGeneration)
    {
        LookupState state;
        CancellationToken token;
        lock (lifecycleGate)
        {
            state = State;
            if (expectedGeneration is { } expected &&
                !MatchesPresentationGeneration(state, expected))
            {
                return false;
            }
            if (activeLookup is not { } lookup ||
                lookup.IsCancellationRequested)
            {
                return false;
            }
            token = lookup.Token;
        }

        if (pronunciationClient is null ||
            state.Status != LookupStatus.Success ||
            state.Response?.Entry?.HasWordContent != true)
        {
            return false;
        }

        await LoadPronunciationAsync(state, token);
        return true;
    }

    /// <summary>
    /// Plays the current word at the state's NextPronunciationSpeed and then toggles the next
    /// speed. The locked block claims a new intent, cancels any earlier playback and marks the
    /// request pending. Intent, receipt and tracker checks are repeated at every await, so a newer
    /// request, reset or outside playback makes this one stop its own audio and return false. Only
    /// the caller's own cancellation propagates as an exception.
    /// </summary>
    public async Task<bool> RequestPronunciationAsync(Guid presentationGeneration, CancellationToken cancellationToken)
    {
        LookupState state;
        string speed;
        long epoch;
        long intent;
        CancellationTokenSource operation;
        // Filled in by the player's callback, so the finally block can stop a session that started
        // but was never claimed.
        long allocatedSession = 0;
        long? observedPlaybackSequence;
        long previousSession;
        lock (lifecycleGate)
        {
            state = State;
            if (!MatchesPresentationGeneration(state, presentationGeneration) ||
                state.Status != LookupStatus.Success || state.Response?.Entry?.HasWordContent != true ||
                audioPlayer is null || activeLookup is not { } lookup || lookup.IsCancellationRequested ||
                playbackPending)
            {
                return false;
            }
            EnsurePronunciationContextLocked();

            speed = state.NextPronunciationSpeed;
            epoch = pronunciationEpoch;
            intent = ++pronunciationIntent;
            // If any other playback moves the tracker's sequence before this one starts, this
            // request yields and returns false.
            observedPlaybackSequence = playbackTracker?.CurrentSequence;
            previousSession = ownedPlaybackSession;
            ownedPlaybackSession = 0;
            playbackCancellation?.Cancel();
            playbackCancellation?.Dispose();
            // Non-null because EnsurePronunciationContextLocked ran just above. The link lets a
            // reset, a new lookup, a close or the caller's token cancel this playback.
            operation = CancellationTokenSource.CreateLinkedTokenSource(pronunciationCancellation!.Token, cancellationToken);
            playbackCancellation = operation;
            playbackPending = true;
        }
        // The previous request's audio is stopped outside the gate, and only if the player still
        // reports that session or none.
        StopPlaybackIfOwned(previousSession);

        var token = operation.Token;
        WriteMilestone(DiagnosticMilestoneKind.PronunciationPlaybackRequested, state.Generation, DiagnosticMilestoneSubsystem.None, DiagnosticMilestoneOutcome.Started);
        // The player calls this as soon as it allocates a session id. The session is claimed only
        // if this request is still the newest and not cancelled; otherwise it is stopped at once
        // so superseded audio does not keep playing.
        void AttachAllocatedSession(long sid)
        {
            allocatedSession = sid;
            lock (lifecycleGate)
            {
                if (IsPronunciationIntentCurrentLocked(state.Generation, epoch, intent) &&
                    !operation.IsCancellationRequested)
                {
                    ownedPlaybackSession = sid;
                }
                else
                {
                    StopPlaybackIfOwned(sid);
                }
            }
        }

        var ownsSuccessfulStart = false;
        try
        {
            // Comes from the cache, from the entry's own normal URL, or from a fetch shared with
            // other callers.
            var speech = await ResolvePronunciationAsync(state, speed, epoch, token);
            lock (lifecycleGate)
            {
                if (!IsPronunciationIntentCurrentLocked(state.Generation, epoch, intent) ||
                    playbackTracker?.CurrentSequence != observedPlaybackSequence)
                {
                    return false;
                }
            }
            token.ThrowIfCancellationRequested();
            // The URL is non-null here, because every response ResolvePronunciationAsync returns
            // has passed IsSupportedPronunciationUrl.
            var session = await audioPlayer.PlaySessionAsync(speech.PronunciationUrl!, token, AttachAllocatedSession);
            token.ThrowIfCancellationRequested();
            lock (lifecycleGate)
            {
                // A receipt is stale when the player now reports a different nonzero session. A
                // stale receipt is stopped and its ownership cleared.
                if (!IsPronunciationIntentCurrentLocked(state.Generation, epoch, intent) ||
                    playbackTracker?.CurrentSequence != observedPlaybackSequence ||
                    !PlaybackReceiptIsCurrent(session))
                {
                    RejectPlaybackReceipt(session);
                    return false;
                }
                // A receipt of 0 or less means nothing started; throwing sends the request to the
                // general catch, which publishes an Error state.
                if (session <= 0)
                {
                    throw new InvalidOperationException("Pronunciation playback did not start.");
                }
                // Tells the finally block to leave this session playing.
                ownsSuccessfulStart = true;
            }
            // Speeds alternate: after normal the next request asks for slow, and after any other
            // speed it asks for normal. For example, taps play normal, slow, normal.
            await PublishPronunciationAsync(
                state.Generation,
                epoch,
                intent,
                new PronunciationState(PronunciationStatus.Ready, speech) { Speed = speed },
                token,
                nextSpeed: speed == "normal" ? "slow" : "normal",
                playbackReceipt: session);
            lock (lifecycleGate)
            {
                if (!IsPronunciationIntentCurrentLocked(state.Generation, epoch, intent) ||
                    !PlaybackReceiptIsCurrent(session))
                {
                    RejectPlaybackReceipt(session);
                    return false;
                }
            }
            // After a normal playback the slow version is fetched in the background, so the next
            // tap can be served from the cache.
            if (speed == "normal")
            {
                PrefetchSlowPronunciation(state, epoch);
            }
            lock (lifecycleGate)
            {
                return IsPronunciationIntentCurrentLocked(state.Generation, epoch, intent) &&
                    PlaybackReceiptIsCurrent(session);
            }
        }
        catch (TranslationAuthorizationChangedException)
        {
            // Closes only if this generation is still current.
            await RetireAuthorizationAsync(state.Generation);
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return false; }
        catch (Exception)
        {
            // Covers player errors, unusable fetch results and the non-started receipt. The
            // retryable Error is published only if this intent is still current.
            await PublishPronunciationAsync(
                state.Generation,
                epoch,
                intent,
                new PronunciationState(PronunciationStatus.Error,
                    Failure: new LookupFailure(LookupFailureKind.Network, "pronunciation_playback",
                        "Pronunciation is unavailable.", true)),
                token);
            return false;
        }
        finally
        {
            // Cleanup happens only if this request's source is still registered. A reset or a
            // newer request may already have replaced it and reset the shared flags.
            lock (lifecycleGate)
            {
                if (ReferenceEquals(playbackCancellation, operation))
                {
                    playbackCancellation = null;
                    playbackPending = false;
                    // A session that did not finish successfully, or whose request was cancelled,
                    // is stopped if this request still owns it.
                    if ((!ownsSuccessfulStart || operation.IsCancellationRequested) &&
                        ownedPlaybackSession == allocatedSession)
                    {
                        ownedPlaybackSession = 0;
                        StopPlaybackIfOwned(allocatedSession);
                    }
                }
            }
            operation.Dispose();
        }
    }

    /// <summary>
    /// Closes only when the caller's presentation Guid still matches the current state, and returns
    /// false otherwise.
    /// </summary>
    public Task<bool> RequestCloseAsync(Guid presentationGeneration, CancellationToken cancellationToken = default) =>
        CloseCoreAsync(presentationGeneration, cancellationToken);

    public Task CloseAsync(CancellationToken cancellationToken = default) => CloseCoreAsync(null, cancellationToken);

    /// <summary>
    /// Bumps the generation so all in-flight work becomes stale, then cancels it, clears
    /// pronunciation and disposes the retry lease before closing the platform.
    /// expectedQueryGeneration lets RetireAuthorizationAsync skip the close when a newer lookup has
    /// started. Returns false only when a guard rejects the close.
    /// </summary>
    async Task<bool> CloseCoreAsync(Guid? expectedGeneration, CancellationToken cancellationToken, long? expectedQueryGeneration = null)
    {
        long generation;
        CancellationTokenSource? previous;
        RetryCaptureLease? previousLease;
        lock (lifecycleGate)
        {
            if (expectedQueryGeneration is { } queryGeneration && currentGeneration != queryGeneration)
            {
                return false;
            }
            if (expectedGeneration is { } expected && !MatchesPresentationGeneration(State, expected))
            {
                return false;
            }
            generation = Interlocked.Increment(ref currentGeneration);
            previous = activeLookup;
            activeLookup = null;
            ResetPronunciationLocked();
            previousLease = retryCapture;
            retryCapture = null;
        }
        previous?.Cancel();
        previous?.Dispose();
        previousLease?.Dispose();
        // If this throws, teardown has already happened but Idle is not published;
        // RetireAuthorizationAsync handles that case.
        await platform.CloseAsync(cancellationToken);
        WriteMilestone(DiagnosticMilestoneKind.OverlayClosed, generation, DiagnosticMilestoneSubsystem.None, DiagnosticMilestoneOutcome.Succeeded);
        // A lookup started while the platform was closing has moved the generation on, and its
        // state must not be replaced by Idle.
        if (IsCurrent(generation))
        {
            Publish(LookupState.Idle with { Generation = generation });
        }
        return true;
    }

    /// <summary>
    /// Equivalent to an unconditional close. A second call finds no lookup or lease to cancel,
    /// bumps the generation again and closes the platform again.
    /// </summary>
    public async ValueTask DisposeAsync() => await CloseAsync();

    /// <summary>
    /// Closes the overlay after an authorization change, but only if the failing generation is
    /// still current. If the platform close throws after teardown, Idle is still published when the
    /// generation moved by exactly this close. For example, generation 7 fails, the close moves it
    /// to 8 and then throws; 8 equals 7 + 1, so Idle is published with generation 8.
    /// </summary>
    async Task RetireAuthorizationAsync(long generation)
    {
        try
        {
            await CloseCoreAsync(null, CancellationToken.None, generation);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (CurrentGeneration == generation + 1)
            {
                Publish(LookupState.Idle with { Generation = CurrentGeneration });
            }
        }
    }

    /// <summary>
    /// Turns a finished response into a final state. The model's detected language overrides the
    /// caller's. An error string becomes a failure, and the capture is kept only if that failure is
    /// retryable. Otherwise the lease is released and the entry is published as Success or NoWord,
    /// with an automatic pronunciation fetch started alongside the platform show.
    /// </summary>
    async ValueTask PublishCompletionAsync(
        LookupRequest request,
        FieldDeltaAccumulator accumulator,
        LookupResponse response,
        string? detectedLanguageName,
        CancellationToken token)
    {
        var modelLanguage = response.Entry?.DetectedLanguageName;
        if (!string.IsNullOrWhiteSpace(modelLanguage))
        {
            detectedLanguageName = modelLanguage;
        }
        if (!string.IsNullOrWhiteSpace(response.Error))
        {
            await PublishFailureAsync(request, accumulator.Snapshot, CompletedFailure(response.Error),
                detectedLanguageName, token);
            // For example, "ocr_failed" maps to a retryable Ocr failure, so the lease is kept and
            // its retry window begins. "translation_quota_exhausted" is not retryable, so the
            // lease is disposed.
            PreserveOrReleaseRetry(request.Context.Generation, CompletedFailure(response.Error));
            return;
        }
        // A completed result no longer needs its capture for a retry.
        ReleaseRetryCapture(request.Context.Generation);
        if (response.Entry is { HasWordContent: true } entry &&
            EnglishPronunciationPolicy.IsEnglish(entry.PronunciationLang ?? entry.LookupLang) &&
            !EnglishPronunciationPolicy.CanReuseNormalUrl(
                entry.PronunciationUrl,
                entry.Headword,
                entry.PronunciationLang ?? entry.LookupLang,
                GetCurrentEnglishPronunciation()))
        {
            // The server's URL cannot be reused for the user's current accent, so it is dropped
            // and a new one is fetched.
            response = response with { Entry = entry with { PronunciationUrl = null } };
        }
        var hasWordContent = response.Entry?.HasWordContent == true;
        // An entry with content but no word content is still Success, but it gets Idle
        // pronunciation and no fetch.
        var status = response.Entry?.HasContent == true ? LookupStatus.Success : LookupStatus.NoWord;
        if (hasWordContent || status == LookupStatus.NoWord)
        {
            WriteMilestone(hasWordContent ? DiagnosticMilestoneKind.LookupCompleted : DiagnosticMilestoneKind.EmptyResult,
                request.Context.Generation, DiagnosticMilestoneSubsystem.Network, DiagnosticMilestoneOutcome.Succeeded);
        }
        // Ready when a usable URL is present, Loading when a client will fetch one, and Idle
        // otherwise.
        var pronunciation = hasWordContent
            ? response.Entry!.PronunciationUrl is not null
                ? new PronunciationState(PronunciationStatus.Ready)
                : pronunciationClient is not null ? new PronunciationState(PronunciationStatus.Loading) : new PronunciationState(PronunciationStatus.Idle)
                : new PronunciationState(PronunciationStatus.Idle);
        var state = new LookupState(
            request.Context.Generation,
            status,
            request.Context,
            request.Capture,
            null,
            response,
            null)
        {
            DetectedLanguageName = detectedLanguageName,
            Pronunciation = pronunciation
        };
        // Success is published before the show, because IsPronunciationContextCurrentLocked
        // requires State to read Success before the fetch below can proceed.
        var completion = ShowAsync(state, token, acceptPresentationBeforeSuccess: status == LookupStatus.Success);
        // Skipped when a fetch already started for this generation, for example through
        // RetryPronunciationAsync.
        if (hasWordContent && pronunciationClient is not null && IsCurrent(state.Generation) &&
            Volatile.Read(ref pronunciationFetchStartedGeneration) != state.Generation)
        {
            _ = LoadPronunciationAsync(state, token);
        }
        await completion;
    }

    /// <summary>
    /// Records the generation before any check, then resolves at the state's NextPronunciationSpeed
    /// and publishes Ready or Error. Cancellation of the caller's token propagates. Other failures
    /// are shown only while the pronunciation context is current. A PronunciationException supplies
    /// its own failure; any other exception becomes a retryable network failure.
    /// </summary>
    async ValueTask<LookupState> LoadPronunciationAsync(LookupState state, CancellationToken token)
    {
        Volatile.Write(ref pronunciationFetchStartedGeneration, state.Generation);
        long epoch;
        lock (lifecycleGate)
        {
            if (!IsCurrent(state.Generation) || activeLookup is not { IsCancellationRequested: false })
            {
                return state;
            }

            EnsurePronunciationContextLocked();
            epoch = pronunciationEpoch;
        }

        try
        {
            // When the entry already carries a reusable normal URL, this resolves inline without a
            // network call.
            var response = await ResolvePronunciationAsync(state, state.NextPronunciationSpeed, epoch, token);
            WriteMilestone(DiagnosticMilestoneKind.PronunciationFetchReady, state.Generation, DiagnosticMilestoneSubsystem.Network, DiagnosticMilestoneOutcome.Succeeded);
            await PublishPronunciationAsync(
                state.Generation,
                epoch,
                null,
                new PronunciationState(PronunciationStatus.Ready, response) { Speed = state.NextPronunciationSpeed },
                token);
        }
        catch (TranslationAuthorizationChangedException)
        {
            await RetireAuthorizationAsync(state.Generation);
            return State;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            LookupFailure failure;
            lock (lifecycleGate)
            {
                if (!IsPronunciationContextCurrentLocked(state.Generation, epoch))
                {
                    return State;
                }
            }
            failure = (ex as PronunciationException)?.Failure
                ?? new LookupFailure(LookupFailureKind.Network, "pronunciation_failed", ex.Message, true);
            WriteMilestone(DiagnosticMilestoneKind.PronunciationFetchFailed, state.Generation, DiagnosticMilestoneSubsystem.Network, DiagnosticMilestoneOutcome.Failed);
            await PublishPronunciationAsync(
                state.Generation,
                epoch,
                null,
                new PronunciationState(PronunciationStatus.Error, Failure: failure),
                token);
        }
        return State;
    }

    /// <summary>
    /// Resolution order: the per-speed cache, then the entry's own normal URL when it can be reused
    /// for the current accent, then a fetch shared through pronunciationFetchTasks. A fetched
    /// response is accepted only if its speed matches, its URL is absolute http or https, and a
    /// slow URL differs from the cached normal one. Accepted responses are cached.
    /// </summary>
    async Task<PronunciationResponse> ResolvePronunciationAsync(
        LookupState state,
        string speed,
        long epoch,
        CancellationToken token)
    {
        CancellationToken pronunciationToken;
        Task<PronunciationResponse> fetchTask;
        lock (lifecycleGate)
        {
            token.ThrowIfCancellationRequested();
            if (!IsPronunciationContextCurrentLocked(state.Generation, epoch))
            {
                // A stale context is reported as cancellation, so callers treat it as superseded
                // rather than as a failure.
                throw new OperationCanceledException();
            }
            pronunciationToken = pronunciationCancellation!.Token;
            if (pronunciationCache.TryGetValue(speed, out var cached))
            {
                return cached;
            }

            var entry = State.Response!.Entry!;
            if (speed == "normal" && IsSupportedPronunciationUrl(entry.PronunciationUrl) &&
                EnglishPronunciationPolicy.CanReuseNormalUrl(
                    entry.PronunciationUrl,
                    PronunciationLookupText(State),
                    entry.PronunciationLang ?? entry.LookupLang,
                    GetCurrentEnglishPronunciation(State)))
            {
                var inline = new PronunciationResponse(
                    entry.Headword,
                    entry.Phonetic,
                    entry.PronunciationUrl!,
                    "normal");
                pronunciationCache[speed] = inline;
                return inline;
            }
            fetchTask = GetOrStartPronunciationFetchLocked(speed);
        }

        // Waiting stops on a reset or on the caller's token. Cancelling this wait does not cancel
        // the shared fetch, which other waiters may still need.
        using var waiter = CancellationTokenSource.CreateLinkedTokenSource(
            pronunciationToken,
            token);
        try
        {
            var response = await fetchTask.WaitAsync(waiter.Token);
            waiter.Token.ThrowIfCancellationRequested();
            lock (lifecycleGate)
            {
                if (!IsPronunciationContextCurrentLocked(state.Generation, epoch))
                {
                    throw new OperationCanceledException();
                }
                // For example, a slow request whose URL equals the cached normal URL is rejected,
                // so the two speeds never play the same audio.
                if (!response.MatchesSpeed(speed) || !IsSupportedPronunciationUrl(response.PronunciationUrl) ||
                    (speed == "slow" && pronunciationCache.TryGetValue("normal", out var normal) &&
                     response.PronunciationUrl == normal.PronunciationUrl))
                {
                    throw new InvalidOperationException("Pronunciation profile is unavailable.");
                }
                pronunciationCache[speed] = response;
            }
            return response;
        }
        finally
        {
            lock (lifecycleGate)
            {
                // A completed task is removed so a failed fetch can be retried. The reference
                // check keeps a newer fetch for the same speed from being removed.
                if (fetchTask.IsCompleted &&
                    pronunciationFetchTasks.TryGetValue(speed, out var current) &&
                    ReferenceEquals(current, fetchTask))
                {
                    pronunciationFetchTasks.Remove(speed);
                }
            }
        }
    }

    /// <summary>
    /// Must be called with the gate held. A synchronous throw from the client is turned into a
    /// faulted task, so every waiter observes the same failure through the shared task.
    /// </summary>
    Task<PronunciationResponse> GetOrStartPronunciationFetchLocked(string speed)
    {
        if (pronunciationFetchTasks.TryGetValue(speed, out var existing))
        {
            return existing;
        }
        if (pronunciationClient is null)
        {
            throw new InvalidOperationException("Pronunciation service is unavailable.");
        }

        var entry = State.Response!.Entry!;
        Task<PronunciationResponse> task;
        try
        {
            // The lookup text is the trimmed headword, or the selected text when the headword is
            // blank.
            task = pronunciationClient.GetPronunciationAsync(
                PronunciationLookupText(State),
                EnglishPronunciationPolicy.ResolvePronunciationLanguage(entry.PronunciationLang ?? entry.LookupLang, GetCurrentEnglishPronunciation(State)),
                speed,
                pronunciationCancellation!.Token);
        }
        catch (Exception ex)
        {
            task = Task.FromException<PronunciationResponse>(ex);
        }

        pronunciationFetchTasks[speed] = task;
        // Observes the exception of a faulted fetch that nobody awaits, such as an abandoned
        // prefetch, so it does not surface as an unobserved task exception. The continuation runs
        // only on faults.
        _ = task.ContinueWith(
            static completed => { _ = completed.Exception; },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Nothing is started when the context is stale, no client exists, or slow is already cached or
    /// being fetched. The prefetch uses CancellationToken.None and relies on the epoch and
    /// pronunciationCancellation to abandon it.
    /// </summary>
    void PrefetchSlowPronunciation(LookupState state, long epoch)
    {
        lock (lifecycleGate)
        {
            if (!IsPronunciationContextCurrentLocked(state.Generation, epoch) ||
                pronunciationClient is null || pronunciationCache.ContainsKey("slow") ||
                pronunciationFetchTasks.ContainsKey("slow")) { return; }
        }

        _ = PrefetchAsync();

        async Task PrefetchAsync()
        {
            // An authorization change retires the lookup only if the context is still current.
            // Other errors are left for the next user request to report.
            try { await ResolvePronunciationAsync(state, "slow", epoch, CancellationToken.None); }
            catch (TranslationAuthorizationChangedException)
            {
                lock (lifecycleGate)
                {
                    if (!IsPronunciationContextCurrentLocked(state.Generation, epoch)) { return; }
                }
                await RetireAuthorizationAsync(state.Generation);
            }
            catch { /* Demand-time request reports failure. */ }
        }
    }

    /// <summary>
    /// Publishes a pronunciation result onto the current state. It returns early when the context
    /// is stale, the token is cancelled, the intent was superseded or the playback receipt is
    /// stale. A null intent marks an automatic load and skips the intent check. A normal-speed
    /// response writes its URL into the entry, and its phonetic too unless that is blank.
    /// </summary>
    async Task PublishPronunciationAsync(
        long generation,
        long epoch,
        long? intent,
        PronunciationState pronunciation,
        CancellationToken token,
        string? nextSpeed = null,
        long? playbackReceipt = null)
    {
        LookupState snapshot;
        CancellationToken publicationToken;
        lock (lifecycleGate)
        {
            if (!IsPronunciationContextCurrentLocked(generation, epoch) || token.IsCancellationRequested ||
                intent is { } publishedIntent && pronunciationIntent != publishedIntent)
            {
                return;
            }

            if (playbackReceipt is { } receipt && !PlaybackReceiptIsCurrent(receipt))
            {
                return;
            }

            var current = State;
            var entry = current.Response!.Entry!;
            if (pronunciation.Response is { PronunciationSpeed: "normal" } normalResponse)
            {
                entry = entry with
                {
                    PronunciationUrl = normalResponse.PronunciationUrl,
                    Phonetic = string.IsNullOrWhiteSpace(normalResponse.Phonetic)
                        ? entry.Phonetic : normalResponse.Phonetic
                };
            }
            snapshot = current with
            {
                Response = current.Response with { Entry = entry },
                Pronunciation = pronunciation,
                NextPronunciationSpeed = nextSpeed ?? current.NextPronunciationSpeed
            };
            publicationToken = pronunciationCancellation!.Token;
            Publish(snapshot);
            // StateChanged handlers ran inside the gate on this thread, and the lock is reentrant,
            // so a handler may have reset pronunciation or issued a newer request. This check then
            // skips the platform show.
            if (!IsPronunciationContextCurrentLocked(generation, epoch) ||
                intent is { } checkedIntent && pronunciationIntent != checkedIntent)
            {
                return;
            }
        }

        // Linked to the reset source, so a later reset cancels a show that is still in progress.
        // Show failures are ignored.
        using var publication = CancellationTokenSource.CreateLinkedTokenSource(token, publicationToken);
        try { await platform.ShowAsync(LookupPresentationMapper.Map(snapshot), publication.Token); }
        catch { }
    }

    /// <summary>
    /// Every condition must hold: same generation and epoch, a live lookup and pronunciation
    /// source, and a successful word result as the current state.
    /// </summary>
    bool IsPronunciationContextCurrentLocked(long generation, long epoch) =>
        generation == currentGeneration &&
        epoch == pronunciationEpoch &&
        activeLookup is { IsCancellationRequested: false } &&
        pronunciationCancellation is { IsCancellationRequested: false } &&
        State is { Status: LookupStatus.Success, Response.Entry.HasWordContent: true };

    bool IsPronunciationIntentCurrentLocked(long generation, long epoch, long intent) =>
        IsPronunciationContextCurrentLocked(generation, epoch) && pronunciationIntent == intent;

    /// <summary>
    /// Callers check first that activeLookup is non-null and not cancelled. The source is created
    /// once per reset and reused by every fetch and playback until the next reset.
    /// </summary>
    void EnsurePronunciationContextLocked()
    {
        pronunciationCancellation ??= CancellationTokenSource.CreateLinkedTokenSource(activeLookup!.Token);
    }

    /// <summary>
    /// Both counters advance so every captured epoch and intent becomes stale. The playback source
    /// is cancelled but not disposed, because the request that created it disposes it in its
    /// finally block.
    /// </summary>
    void ResetPronunciationLocked()
    {
        pronunciationEpoch++;
        pronunciationIntent++;
        pronunciationCancellation?.Cancel();
        pronunciationCancellation?.Dispose();
        pronunciationCancellation = null;
        playbackCancellation?.Cancel();
        playbackCancellation = null;
        playbackPending = false;
        pronunciationCache.Clear();
        pronunciationFetchTasks.Clear();
        // Owned audio is stopped before ownership is forgotten.
        StopPlaybackIfOwned(ownedPlaybackSession); ownedPlaybackSession = 0;
    }

    /// <summary>
    /// Stops only a nonzero session that the player reports as current, or when the player reports
    /// 0. For example, with session 5 owned and the player on 9, nothing is stopped, because other
    /// audio now holds the player.
    /// </summary>
    void StopPlaybackIfOwned(long session)
    {
        if (session != 0 && ((audioPlayer?.CurrentSessionId is long currentSession) && (currentSession == session || currentSession == 0)))
        {
            audioPlayer!.StopSession(session);
        }
    }
    /// <summary>
    /// Current when there is no player, no session id, a session id of 0, or the same receipt; only
    /// a different nonzero session makes it stale.
    /// </summary>
    bool PlaybackReceiptIsCurrent(long receipt) => audioPlayer?.CurrentSessionId is not { } current || current == 0 || current == receipt;
    /// <summary>
    /// Stops the receipt's session unconditionally, and clears ownership only if the coordinator
    /// owned that session.
    /// </summary>
    void RejectPlaybackReceipt(long receipt)
    {
        if (ownedPlaybackSession == receipt) ownedPlaybackSession = 0;
        audioPlayer?.StopSession(receipt);
    }

    /// <summary>
    /// Only absolute http and https URLs pass; relative, file and other schemes are rejected.
    /// </summary>
    static bool IsSupportedPronunciationUrl(Uri? url) =>
        url is { IsAbsoluteUri: true } && url.Scheme is "http" or "https";

    /// <summary>
    /// When the response has no entry, builds one from streamed field values. An existing entry
    /// only gets a missing LookupLang filled from the detected code. Without a selected unit, or
    /// without a headword and meaning, the response is returned unchanged.
    /// </summary>
    static LookupResponse CompleteEntryFromFields(
        LookupResponse response,
        IReadOnlyDictionary<string, string> fields,
        string? detectedLanguageName,
        string? detectedLanguageCode)
    {
        if (response.Entry is { } existing)
        {
            return string.IsNullOrWhiteSpace(existing.LookupLang) &&
                   !string.IsNullOrWhiteSpace(detectedLanguageCode)
                ? response with { Entry = existing with { LookupLang = detectedLanguageCode } }
                : response;
        }
        if (response.SelectedUnit is null)
        {
            return response;
        }
        // Dotted field names are tried before plain ones, and the headword falls back to the
        // trimmed selected text.
        var headword = ReadField(fields, "entry.headword", "headword") ?? response.SelectedUnit.Text.Trim();
        var meaning = ReadField(fields, "entry.meaning", "meaning");
        if (string.IsNullOrWhiteSpace(headword) || string.IsNullOrWhiteSpace(meaning))
        {
            return response;
        }

        var entry = new TranslationEntry(
            headword,
            ReadField(fields, "entry.partOfSpeech", "partOfSpeech") ?? string.Empty,
            meaning,
            ReadField(fields, "entry.sentence", "sourceSentence") ?? string.Empty,
            ReadField(fields, "entry.sentenceTranslation", "sentenceTranslation") ?? string.Empty,
            ReadField(fields, "entry.phonetic", "phonetic"),
            null,
            ReadField(fields, "entry.pronunciationLang", "pronunciationLang", "entry.lookupLang", "lookupLang") ?? detectedLanguageCode,
            detectedLanguageName,
            ReadField(fields, "entry.lookupLang", "lookupLang") ?? detectedLanguageCode);
        return response with { Entry = entry };
    }

    /// <summary>
    /// Returns the trimmed headword, else the trimmed selected text, else an empty string.
    /// </summary>
    static string PronunciationLookupText(LookupState state)
    {
        var headword = state.Response?.Entry?.Headword?.Trim();
        if (!string.IsNullOrWhiteSpace(headword))
        {
            return headword;
        }

        var selected = state.Response?.SelectedUnit?.Text?.Trim();
        return string.IsNullOrWhiteSpace(selected) ? string.Empty : selected;
    }

    async ValueTask PublishFailureAsync(
        LookupRequest request,
        IReadOnlyDictionary<string, string>? fields,
        LookupFailure failure,
        string? detectedLanguageName,
        CancellationToken token)
    {
        // Only NoWord and Interrupted get their own status; every other kind displays as Error.
        var status = failure.Kind switch
        {
            LookupFailureKind.NoWord => LookupStatus.NoWord,
            LookupFailureKind.Interrupted => LookupStatus.Interrupted,
            _ => LookupStatus.Error
        };
        await ShowAsync(new LookupState(
            request.Context.Generation,
            status,
            request.Context,
            request.Capture,
            fields,
            null,
            failure)
        {
            DetectedLanguageName = detectedLanguageName
        }, token);
    }

    /// <summary>
    /// Does nothing for a stale generation. By default the state is published only after the
    /// platform show and only if still current, so State reflects what was presented. With the flag
    /// set it is published before the show.
    /// </summary>
    async ValueTask ShowAsync(
        LookupState state,
        CancellationToken token,
        bool acceptPresentationBeforeSuccess = false)
    {
        if (!IsCurrent(state.Generation))
        {
            return;
        }
        if (acceptPresentationBeforeSuccess)
        {
            Publish(state);
        }
        await platform.ShowAsync(LookupPresentationMapper.Map(state), token);
        if (!acceptPresentationBeforeSuccess && IsCurrent(state.Generation))
        {
            Publish(state);
        }
    }

    (long Generation, CancellationToken Token) BeginGeneration()
    {
        CancellationTokenSource? previous;
        RetryCaptureLease? previousLease;
        CancellationTokenSource next;
        long generation;
        // Unlike a retry, a new trigger discards the retry lease, and any audio at all is stopped,
        // not only owned sessions.
        lock (lifecycleGate)
        {
            generation = Interlocked.Increment(ref currentGeneration);
            next = new CancellationTokenSource();
            previous = activeLookup;
            activeLookup = next;
            ResetPronunciationLocked();
            previousLease = retryCapture;
            retryCapture = null;
        }
        previous?.Cancel();
        previous?.Dispose();
        previousLease?.Dispose();
        audioPlayer?.Stop();
        return (generation, next.Token);
    }

    LookupRequest? CreateRetryableRequest(LookupTriggerContext context, CaptureResult capture)
    {
        // The pooled buffer is rented at the image's length, and the lease takes ownership of it.
        var owner = System.Buffers.MemoryPool<byte>.Shared.Rent(capture.PngBytes.Length);
        var lease = new RetryCaptureLease(new LookupRequest(context, capture), owner, timeProvider);
        // The capture's own bytes are zeroed right after the lease is built, so only the lease can
        // supply the request from here on.
        ClearCapture(capture);
        lock (lifecycleGate)
        {
            // A newer generation has started, so the lease is disposed and not registered.
            if (context.Generation != currentGeneration)
            {
                lease.Dispose();
                return null;
            }
            retryCapture = lease;
        }
        if (lease.TryCreateRequest(context.Generation, out var request))
        {
            return request;
        }
        ClearLeaseReference(lease);
        return null;
    }

    /// <summary>
    /// A non-retryable or null failure disposes the lease. A retryable one starts the lease's retry
    /// window, but only while its generation is still current.
    /// </summary>
    void PreserveOrReleaseRetry(long generation, LookupFailure? failure)
    {
        if (!IsRetryable(failure))
        {
            ReleaseRetryCapture(generation);
            return;
        }
        RetryCaptureLease? lease;
        lock (lifecycleGate)
        {
            lease = generation == currentGeneration ? retryCapture : null;
        }
        lease?.BeginRetryWindow();
    }

    /// <summary>
    /// Detaches and disposes the lease only for the current generation, so a stale completion
    /// cannot release a newer lookup's lease.
    /// </summary>
    void ReleaseRetryCapture(long generation)
    {
        RetryCaptureLease? lease = null;
        lock (lifecycleGate)
        {
            if (generation == currentGeneration)
            {
                lease = retryCapture;
                retryCapture = null;
            }
        }
        lease?.Dispose();
    }

    /// <summary>
    /// Unlinks the lease only if it is still the registered one, and leaves disposal to the lease's
    /// owner.
    /// </summary>
    void ClearLeaseReference(RetryCaptureLease lease)
    {
        lock (lifecycleGate)
        {
            if (ReferenceEquals(retryCapture, lease))
            {
                retryCapture = null;
            }
        }
    }

    /// <summary>
    /// Server failures count only when flagged retryable. For example, an unknown completion code
    /// maps to a non-retryable Server failure, so no retry is offered.
    /// </summary>
    static bool IsRetryable(LookupFailure? failure) =>
        failure is not null && (failure.Kind is
            LookupFailureKind.RateLimited or LookupFailureKind.Network or LookupFailureKind.Timeout or
            LookupFailureKind.Ocr or LookupFailureKind.LanguageModel or LookupFailureKind.Interrupted ||
            failure is { Kind: LookupFailureKind.Server, Retryable: true });

    /// <summary>
    /// This overload treats every Server failure as retryable, regardless of its flag.
    /// </summary>
    static bool IsRetryable(LookupFailureKind kind) => kind is
        LookupFailureKind.RateLimited or LookupFailureKind.Network or LookupFailureKind.Timeout or
        LookupFailureKind.Ocr or LookupFailureKind.LanguageModel or LookupFailureKind.Server or
        LookupFailureKind.Interrupted;

    /// <summary>
    /// Unknown codes become non-retryable server failures, and only the OCR and model codes allow a
    /// retry.
    /// </summary>
    static LookupFailure CompletedFailure(string code) => code switch
    {
        "ocr_failed" => new(LookupFailureKind.Ocr, code, "Text recognition failed.", true),
        "llm_failed" => new(LookupFailureKind.LanguageModel, code, "Translation failed.", true),
        "translation_quota_exhausted" => new(LookupFailureKind.TranslationQuotaExhausted, code, "Free translation quota exhausted.", false),
        _ => new(LookupFailureKind.Server, code, "Lookup failed.", false)
    };

    /// <summary>
    /// Overwrites the image bytes in place. ZeroMemory is documented not to be optimized away.
    /// </summary>
    static void ClearCapture(CaptureResult capture)
    {
        CryptographicOperations.ZeroMemory(capture.PngBytes.Span);
    }

    /// <summary>
    /// Writes nothing for a stale generation. The completion time is measured once and used for
    /// both the timing and the outcome record.
    /// </summary>
    void WriteTerminalDiagnostics(
        long generation,
        string provider,
        uint dpi,
        long captureMicroseconds,
        long firstTokenMicroseconds,
        long startedTimestamp,
        DiagnosticOutcome outcome,
        DiagnosticErrorCategory errorCategory)
    {
        if (!IsCurrent(generation))
        {
            return;
        }
        var completionMicroseconds = ElapsedMicroseconds(startedTimestamp);
        WriteTiming(generation, provider, dpi, captureMicroseconds, firstTokenMicroseconds, completionMicroseconds);
        WriteOutcome(generation, outcome, errorCategory, completionMicroseconds);
    }

    void WriteTiming(
        long generation,
        string provider,
        uint dpi,
        long captureMicroseconds,
        long firstTokenMicroseconds,
        long completionMicroseconds)
    {
        if (!IsCurrent(generation))
        {
            return;
        }
        // Only the bucketed DPI and the provider kind are recorded, not the raw values.
        WriteDiagnostic(new LookupTimingDiagnostic(
            timeProvider.GetUtcNow().ToUniversalTime(),
            DiagnosticSeverity.Information,
            launchId,
            sessionId,
            generation,
            CaptureProvider(provider),
            DpiBucket(dpi),
            captureMicroseconds,
            firstTokenMicroseconds,
            completionMicroseconds));
    }

    void WriteOutcome(
        long generation,
        DiagnosticOutcome outcome,
        DiagnosticErrorCategory errorCategory,
        long durationMicroseconds)
    {
        if (!IsCurrent(generation))
        {
            return;
        }
        WriteDiagnostic(new LookupOutcomeDiagnostic(
            timeProvider.GetUtcNow().ToUniversalTime(),
            outcome == DiagnosticOutcome.Succeeded ? DiagnosticSeverity.Information : DiagnosticSeverity.Warning,
            launchId,
            sessionId,
            generation,
            outcome,
            errorCategory,
            durationMicroseconds));
    }

    /// <summary>
    /// Sink failures are swallowed so diagnostics cannot break a lookup.
    /// </summary>
    void WriteDiagnostic(LocalDiagnosticEvent value)
    {
        try
        {
            diagnosticSink.Write(value);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Unlike timing and outcome, milestones are written even for stale generations. The duration
    /// is clamped to between zero and one hour in microseconds, and the raw timestamp and its
    /// frequency are recorded alongside.
    /// </summary>
    void WriteMilestone(DiagnosticMilestoneKind kind, long generation, DiagnosticMilestoneSubsystem subsystem, DiagnosticMilestoneOutcome outcome, long durationMicroseconds = 0)
    {
        var failed = outcome is DiagnosticMilestoneOutcome.Failed or DiagnosticMilestoneOutcome.TimedOut;
        WriteDiagnostic(new MilestoneDiagnostic(timeProvider.GetUtcNow().ToUniversalTime(),
            failed ? DiagnosticSeverity.Warning : DiagnosticSeverity.Information,
            launchId, sessionId, kind, generation, timeProvider.GetTimestamp(), timeProvider.TimestampFrequency,
            Math.Clamp(durationMicroseconds, 0, 3_600_000_000), subsystem, outcome));
    }

    static DiagnosticMilestoneOutcome MilestoneOutcome(DiagnosticOutcome outcome) => outcome switch
    {
        DiagnosticOutcome.Started => DiagnosticMilestoneOutcome.Started,
        DiagnosticOutcome.Succeeded => DiagnosticMilestoneOutcome.Succeeded,
        DiagnosticOutcome.Failed => DiagnosticMilestoneOutcome.Failed,
        DiagnosticOutcome.TimedOut => DiagnosticMilestoneOutcome.TimedOut,
        DiagnosticOutcome.Cancelled => DiagnosticMilestoneOutcome.Cancelled,
        _ => throw new ArgumentOutOfRangeException(nameof(outcome))
    };

    /// <summary>
    /// TimeSpan ticks are 100 ns, so dividing by TicksPerMicrosecond turns 25,000 ticks into 2,500
    /// µs. The result is clamped to between zero and one hour.
    /// </summary>
    long ElapsedMicroseconds(long startedTimestamp)
    {
        return Math.Clamp(
            timeProvider.GetElapsedTime(startedTimestamp, timeProvider.GetTimestamp()).Ticks / TimeSpan.TicksPerMicrosecond,
            0,
            3_600_000_000);
    }

    /// <summary>
    /// Matching is case-insensitive, and both "dxgi" and "desktop_duplication" map to Dxgi.
    /// </summary>
    static CaptureProviderKind CaptureProvider(string provider) => provider.ToLowerInvariant() switch
    {
        "dxgi" or "desktop_duplication" => CaptureProviderKind.Dxgi,
        "gdi" => CaptureProviderKind.Gdi,
        "wgc" => CaptureProviderKind.Wgc,
        _ => CaptureProviderKind.Unknown
    };

    /// <summary>
    /// Rounds to the nearest multiple of 24 and caps the result at 800. For example, 150 gives
    /// (150+12)/24 = 6, so 144; 900 is first capped to 800, giving 812/24 = 33, so 792; a DPI of 0
    /// stays 0.
    /// </summary>
    static int DpiBucket(uint dpi)
    {
        var value = (int)Math.Min(dpi, 800u);
        return value == 0 ? 0 : Math.Min((value + 12) / 24 * 24, 800);
    }

    /// <summary>
    /// A NoWord result counts as a successful outcome, and an Interrupted one as cancelled.
    /// </summary>
    static DiagnosticOutcome Outcome(LookupFailure failure) => failure.Kind switch
    {
        LookupFailureKind.Timeout => DiagnosticOutcome.TimedOut,
        LookupFailureKind.Interrupted => DiagnosticOutcome.Cancelled,
        LookupFailureKind.NoWord => DiagnosticOutcome.Succeeded,
        _ => DiagnosticOutcome.Failed
    };

    static DiagnosticErrorCategory ErrorCategory(LookupFailure? failure) => failure?.Kind switch
    {
        LookupFailureKind.Capture => DiagnosticErrorCategory.CaptureUnavailable,
        LookupFailureKind.Unauthorized => DiagnosticErrorCategory.Authentication,
        LookupFailureKind.RateLimited => DiagnosticErrorCategory.RateLimited,
        LookupFailureKind.Network => DiagnosticErrorCategory.Network,
        LookupFailureKind.Timeout => DiagnosticErrorCategory.Timeout,
        LookupFailureKind.Protocol => DiagnosticErrorCategory.Protocol,
        LookupFailureKind.None or LookupFailureKind.NoWord or LookupFailureKind.Interrupted or null => DiagnosticErrorCategory.None,
        _ => DiagnosticErrorCategory.Unknown
    };

    void RecordLookupTriggered()
    {
        try
        {
            productAnalytics.LookupTriggered();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Fills in missing routing and method values from the ambient analytics scope; analytics
    /// failures are swallowed.
    /// </summary>
    void RecordLookupResult(AnalyticsLookupResult result)
    {
        try
        {
            productAnalytics.LookupResult(result with
            {
                Routing = result.Routing ?? TranslationAnalyticsScope.CurrentRouting,
                Method = result.Method ?? TranslationAnalyticsScope.Current?.Method
            });
        }
        catch (Exception) { }
    }

    void RecordLookupResult(
        string targetLanguage,
        string? detectedLanguage,
        string status,
        string? errorCode,
        long startedTimestamp,
        bool firstTokenObserved,
        long firstTokenMicroseconds,
        bool firstSseObserved = false,
        long firstSseMicroseconds = 0)
    {
        // An error code is sent only with the "error" status. First-SSE and first-token times are
        // null when they were not observed.
        var analyticsErrorCode = status == "error" ? errorCode : null;
        RecordLookupResult(new AnalyticsLookupResult(
            status,
            analyticsErrorCode,
            firstSseObserved ? ToMilliseconds(firstSseMicroseconds) : null,
            firstTokenObserved ? ToMilliseconds(firstTokenMicroseconds) : null,
            ToMilliseconds(ElapsedMicroseconds(startedTimestamp)),
            targetLanguage,
            detectedLanguage));
    }

    /// <summary>
    /// The status is "error" when the response carries an error string, else "success" for an entry
    /// with content and "no_word" otherwise.
    /// </summary>
    AnalyticsLookupResult AnalyticsForCompletion(
        LookupResponse response,
        string targetLanguage,
        string? detectedLanguage,
        long startedTimestamp,
        bool firstTokenObserved,
        long firstTokenMicroseconds,
        bool firstSseObserved,
        long firstSseMicroseconds)
    {
        string status;
        if (string.IsNullOrWhiteSpace(response.Error))
        {
            status = response.Entry?.HasContent == true ? "success" : "no_word";
        }
        else
        {
            status = "error";
        }

        string? errorCode = status == "error" ? response.Error : null;
        return new AnalyticsLookupResult(
            status,
            errorCode,
            firstSseObserved ? ToMilliseconds(firstSseMicroseconds) : null,
            firstTokenObserved ? ToMilliseconds(firstTokenMicroseconds) : null,
            ToMilliseconds(ElapsedMicroseconds(startedTimestamp)),
            targetLanguage,
            detectedLanguage);
    }

    static string AnalyticsStatus(LookupFailure failure) =>
        failure.Kind == LookupFailureKind.NoWord ? "no_word" : "error";

    static string? AnalyticsErrorCode(LookupFailure failure) =>
        failure.Kind == LookupFailureKind.NoWord ? null : failure.Code;

    /// <summary>
    /// Integer division truncates, so 1,999 µs becomes 1 ms. Negative values become 0.
    /// </summary>
    static int ToMilliseconds(long microseconds) =>
        (int)Math.Clamp(microseconds / 1_000, 0, int.MaxValue);

    /// <summary>
    /// Trims the value, and returns null for null or whitespace.
    /// </summary>
    static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Reads the counter without the gate, so the answer can change right after the check.
    /// </summary>
    bool IsCurrent(long generation) => generation == CurrentGeneration;

    /// <summary>
    /// An empty Guid or a stale state never matches. The expected Guid is the context's
    /// CompatibilityGeneration when it is set and non-empty, otherwise the Guid the adapter derives
    /// from the numeric generation.
    /// </summary>
    bool MatchesPresentationGeneration(LookupState state, Guid presentationGeneration)
    {
        if (presentationGeneration == Guid.Empty || !IsCurrent(state.Generation))
        {
            return false;
        }

        var expected = state.Context?.CompatibilityGeneration is { } exact && exact != Guid.Empty
            ? exact
            : PresentationGenerationAdapter.FromOrdinaryGeneration(state.Generation);
        return presentationGeneration == expected;
    }

    /// <summary>
    /// Idle states are accepted for any generation; other states only while their generation is
    /// current. Handlers run synchronously before this returns.
    /// </summary>
    void Publish(LookupState state)
    {
        if (state.Status != LookupStatus.Idle && !IsCurrent(state.Generation))
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Returns the first name whose value is non-blank, trimmed, trying names in the order given.
    /// </summary>
    internal static string? ReadField(IReadOnlyDictionary<string, string> source, params string[] names)
    {
        foreach (var name in names)
        {
            if (source.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return null;
    }
}
