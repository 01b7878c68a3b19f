/*
 * Runs LookupCoordinator end to end, from RecordingPlatform through LookupApiClient and
 * RouteHandler, with a session signed in through RotatingAuthApi. The tests check the sequence of
 * presentation states shown, the coordinator's final state and its retry rules. RunAsync builds
 * the whole chain and awaits one StartAsync, so each test inspects a single finished lookup.
 * WordStream streams a headword in two pieces, a detected language and a meaning, followed by the
 * completed and done events.
 */
using System.Net;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Tests.Core;

public class LookupTests
{
    /// <summary>
    /// The completed payload carries the selected text "hello" but a null entry; a variant with
    /// blank text is used below to reach NoWord.
    /// </summary>
    private const string Completed = """{"requestId":"r","selectedUnit":{"text":"hello","anchorText":"hello","targetLang":"zh-Hans","boundingBox":{"x":0,"y":0,"width":1,"height":1},"confidence":1},"entry":null,"selectionReason":"pointer","error":null}""";

    /// <summary>
    /// Sequence numbers run 1 to 4 across the deltas and the language event; the headword "hel" +
    /// "lo" is shown joined as "hello".
    /// </summary>
    private static HttpResponseMessage WordStream() => RouteHandler.Events(
        ("field.delta", """{"field":"entry.headword","delta":"hel","seq":1}"""),
        ("field.delta", """{"field":"entry.headword","delta":"lo","seq":2}"""),
        ("language", """{"name":"English","code":"en","seq":3}"""),
        ("field.delta", """{"field":"entry.meaning","delta":"你好","seq":4}"""),
        ("completed", Completed),
        ("done", "{}"));

    /// <summary>
    /// Also returns the fake account service so tests can read its refresh count.
    /// </summary>
    private static async Task<(SessionCoordinator Session, RotatingAuthApi Api)> SignedInAsync()
    {
        var api = new RotatingAuthApi();
        var session = new SessionCoordinator(api, new MemoryCredentials());
        await session.LoginAsync("ada@example.test", "right", CancellationToken.None);
        return (session, api);
    }

    /// <summary>
    /// The optional platform lets a test supply its own capture callback, such as one that throws.
    /// </summary>
    private static async Task<(LookupCoordinator Coordinator, RecordingPlatform Platform, RouteHandler Handler, RotatingAuthApi Api)> RunAsync(
        Func<HttpRequestMessage, int, HttpResponseMessage> respond, RecordingPlatform? platform = null)
    {
        var (session, api) = await SignedInAsync();
        var handler = new RouteHandler(respond);
        // Without a supplied platform, the fixed capture is used.
        platform ??= new RecordingPlatform();
        var client = new LookupApiClient(new HttpClient(handler), session, new LookupApiOptions(new Uri("http://127.0.0.1:5099/")));
        var coordinator = new LookupCoordinator(platform, client);
        // Awaiting StartAsync runs the whole lookup, so results are ready when RunAsync returns.
        await coordinator.StartAsync(RecordingPlatform.Trigger());
        return (coordinator, platform, handler, api);
    }

    [Fact]
    public async Task WordLookupStreamsFromLoadingToSuccessWithTheStreamedEntry()
    {
        var (coordinator, platform, handler, _) = await RunAsync((_, _) => WordStream());

        var request = Assert.Single(handler.Requests);
        Assert.Equal("http://127.0.0.1:5099/v1/lookup/stream", request.RequestUri!.ToString());
        Assert.Equal("a1", request.Headers.Authorization!.Parameter);
        Assert.IsType<MultipartFormDataContent>(request.Content);
        // The capture is uploaded as a multipart part labelled image/png.
        Assert.Contains("Content-Type: image/png", handler.Bodies[0]);
        // Four non-terminal stream events produce three Streaming states between Loading and
        // Success.
        Assert.Equal(
            [LookupPresentationStatus.Loading, LookupPresentationStatus.Streaming, LookupPresentationStatus.Streaming, LookupPresentationStatus.Streaming, LookupPresentationStatus.Success],
            platform.Shown.Select(state => state.Status));
        var success = platform.Shown[^1];
        Assert.Equal(("hello", "你好", "English"), (success.Fields.Headword, success.Fields.Meaning, success.Fields.DetectedLanguageName));
        Assert.Equal(LookupStatus.Success, coordinator.State.Status);
        // Completed carried a null entry, so the "en" language code here comes from the streamed
        // language event.
        Assert.Equal("en", coordinator.State.Response!.Entry!.LookupLang);

        // Closing with the generation of the shown state succeeds, closes the platform once and
        // returns the coordinator to Idle.
        Assert.True(await coordinator.RequestCloseAsync(success.Generation));
        Assert.Equal((1, LookupStatus.Idle), (platform.Closed, coordinator.State.Status));
    }

    [Fact]
    public async Task UnauthorizedLookupIsRetriedOnceWithARefreshedToken()
    {
        var (coordinator, _, handler, api) = await RunAsync((request, count) =>
            count == 1 ? new HttpResponseMessage(HttpStatusCode.Unauthorized) : WordStream());

        Assert.Equal(["a1", "a2"], handler.Requests.Select(r => r.Headers.Authorization!.Parameter));
        // Exactly one refresh took place, turning "a1" into the "a2" seen on the retry.
        Assert.Equal(1, api.Refreshes);
        Assert.Equal(LookupStatus.Success, coordinator.State.Status);
    }

    [Fact]
    public async Task RateLimitKeepsTheCaptureForARetryAndQuotaExhaustionDoesNot()
    {
        var (coordinator, _, handler, _) = await RunAsync((_, count) => count == 1
            ? new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new(TimeSpan.FromSeconds(7)) } }
            : WordStream());
        // The header's 7 seconds is carried on the failure as RetryAfterSeconds.
        Assert.Equal((LookupFailureKind.RateLimited, 7), (coordinator.State.Failure!.Kind, coordinator.State.Failure.RetryAfterSeconds));
        Assert.True(coordinator.CanRetry);
        // The retry sends a second request, which gets the normal stream and succeeds.
        Assert.True(await coordinator.RetryAsync());
        Assert.Equal(LookupStatus.Success, coordinator.State.Status);
        Assert.Equal(2, handler.Requests.Count);

        // A 429 whose errorCode is translation_quota_exhausted counts as quota exhaustion, not
        // rate limiting, and its quota figures are passed through.
        var quota = """{"errorCode":"translation_quota_exhausted","detail":"Free quota used.","quota":{"used":50,"limit":50,"remaining":0,"resetAt":"2027-01-01T00:00:00Z"}}""";
        var (exhausted, platform, _, _) = await RunAsync((_, _) =>
            new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Content = new StringContent(quota) });
        Assert.Equal(LookupFailureKind.TranslationQuotaExhausted, exhausted.State.Failure!.Kind);
        Assert.Equal(50, platform.Shown[^1].Failure.Quota!.Limit);
        // Quota exhaustion is neither marked retryable nor offered for retry.
        Assert.False(platform.Shown[^1].Failure.Retryable);
        Assert.False(exhausted.CanRetry);
    }

    [Fact]
    public async Task BrokenStreamsEndInProtocolErrorOrInterruption()
    {
        // A data line that is not valid JSON ends the lookup as a Protocol error.
        var (malformed, _, _, _) = await RunAsync((_, _) => RouteHandler.Events(("field.delta", "{not json")));
        Assert.Equal((LookupStatus.Error, LookupFailureKind.Protocol), (malformed.State.Status, malformed.State.Failure!.Kind));

        // A delta followed by done with no completed event ends as Interrupted, and the lookup can
        // be retried.
        var (cut, _, _, _) = await RunAsync((_, _) => RouteHandler.Events(("field.delta", """{"field":"entry.headword","delta":"hel"}"""), ("done", "{}")));
        Assert.Equal((LookupStatus.Interrupted, LookupFailureKind.Interrupted), (cut.State.Status, cut.State.Failure!.Kind));
        Assert.True(cut.CanRetry);

        // A server error event with code ocr_failed maps to an Ocr failure marked retryable.
        var (failed, _, _, _) = await RunAsync((_, _) => RouteHandler.Events(("error", """{"code":"ocr_failed","message":"No text."}""")));
        Assert.Equal((LookupFailureKind.Ocr, true), (failed.State.Failure!.Kind, failed.State.Failure.Retryable));

        // A completed event whose selected text is blank is shown as NoWord.
        var (noWord, platform, _, _) = await RunAsync((_, _) => RouteHandler.Events(("completed", Completed.Replace("\"text\":\"hello\"", "\"text\":\" \""))));
        Assert.Equal(LookupPresentationStatus.NoWord, platform.Shown[^1].Status);
    }

    [Fact]
    public async Task CaptureFailureShowsANonRetryableErrorWithoutCallingTheApi()
    {
        // Every capture throws, so the lookup fails before any network call.
        var platform = new RecordingPlatform(_ => throw new CaptureException(CaptureFailureKind.AccessLost, "Desktop is locked."));
        var (coordinator, _, handler, _) = await RunAsync((_, _) => WordStream(), platform);

        Assert.Empty(handler.Requests);
        // The capture failure is reported with code "capture_accesslost" and cannot be retried.
        Assert.Equal(("capture_accesslost", false), (coordinator.State.Failure!.Code, coordinator.CanRetry));
        Assert.Equal(PresentationFailureKind.Capture, platform.Shown[^1].Failure.Kind);
    }

    [Fact]
    public async Task PronunciationIsFetchedAndPlayedNormalThenSlow()
    {
        var (session, _) = await SignedInAsync();
        var platform = new RecordingPlatform();
        var speech = new SpeechFake();
        var client = new LookupApiClient(new HttpClient(new RouteHandler((_, _) => WordStream())), session, new LookupApiOptions(new Uri("http://127.0.0.1:5099/")));
        var coordinator = new LookupCoordinator(platform, client, speech, speech);
        await coordinator.StartAsync(RecordingPlatform.Trigger());
        // The generation ties pronunciation requests to the lookup currently shown.
        var generation = platform.Shown[^1].Generation;

        Assert.True(await coordinator.RequestPronunciationAsync(generation, CancellationToken.None));
        // The first request for a generation plays normal speed, the second plays slow, as the
        // recorded URLs show.
        Assert.True(await coordinator.RequestPronunciationAsync(generation, CancellationToken.None));
        Assert.Equal(["https://audio.test/normal/hello.mp3", "https://audio.test/slow/hello.mp3"], speech.Played);
        // A generation that does not match the shown lookup is refused with false.
        Assert.False(await coordinator.RequestPronunciationAsync(Guid.NewGuid(), CancellationToken.None));
    }

    /// <summary>
    /// Serves as both the pronunciation client and the audio player; its URLs hold the speed and
    /// the word, so Played shows the order of speeds.
    /// </summary>
    private sealed class SpeechFake : IPronunciationApiClient, QuavoLio.Core.Audio.IAudioPlayer
    {
        public List<string> Played { get; } = [];

        public Task<PronunciationResponse> GetPronunciationAsync(string lookupText, string pronunciationLanguage, string pronunciationSpeed, CancellationToken cancellationToken) =>
            Task.FromResult(new PronunciationResponse(lookupText, "həˈləʊ", new Uri($"https://audio.test/{pronunciationSpeed}/{lookupText}.mp3"), pronunciationSpeed));

        public ValueTask PlayAsync(Uri audioUrl, CancellationToken cancellationToken)
        {
            Played.Add(audioUrl.ToString());
            return ValueTask.CompletedTask;
        }

        public void Stop()
        {
        }
    }
}
