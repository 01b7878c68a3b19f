/*
 * Exercises the session coordinator, the streaming input-translation and select-translation
 * clients and their validators, the referral client, the automatic network router with its
 * host-rewriting handler, and the disabled-applications store. HTTP calls go through RouteHandler.
 * Clients that only need a bearer token get FixedToken, which always answers "token". The session
 * test shares one RotatingAuthApi and one credential store across several coordinators, so the
 * refresh count and token names carry over from step to step.
 */
using System.Net;
using System.Text.Json;
using QuavoLio.Core.Auth;
using QuavoLio.Core.InputTranslate;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Networking.Routing;
using QuavoLio.Core.Referral;
using QuavoLio.Core.SelectTranslate;
using QuavoLio.Core.Settings;

namespace QuavoLio.Tests.Core;

public class ServicesTests
{
    private static readonly LookupApiOptions Options = new(new Uri("http://127.0.0.1:5099/"));

    [Fact]
    public async Task SessionSignsInRegistersRestoresRefreshesOnceForAllCallersAndSignsOut()
    {
        var api = new RotatingAuthApi();
        var store = new MemoryCredentials();
        var session = new SessionCoordinator(api, store);
        // A wrong password throws and leaves the session signed out.
        await Assert.ThrowsAsync<AuthException>(() => session.LoginAsync("ada@example.test", "wrong", CancellationToken.None));
        Assert.False(session.Session.IsAuthenticated);
        await session.LoginAsync("ada@example.test", "right", CancellationToken.None);
        // Without forcing a refresh, the login's "a1" is returned, and "r1" has been stored.
        Assert.Equal(("a1", "r1", "u1"), (await session.GetAccessTokenAsync(false, CancellationToken.None), store.RefreshToken, session.Session.User!.Id));

        // Both callers below block at the gate until it is released.
        api.RefreshGate = new();
        var first = session.GetAccessTokenAsync(true, CancellationToken.None).AsTask();
        var second = session.GetAccessTokenAsync(true, CancellationToken.None).AsTask();
        api.RefreshGate.SetResult();
        // Both concurrent callers get "a2", so the two requests shared a single refresh.
        Assert.Equal(["a2", "a2"], await Task.WhenAll(first, second));
        // The user from login is kept, since the refresh returns none.
        Assert.Equal((1, "r2", "u1"), (api.Refreshes, store.RefreshToken, session.Session.User!.Id));

        var restored = new SessionCoordinator(api, store);
        // A new coordinator on the same store restores from "r2" with the second refresh, so its
        // token is "a3".
        var outcome = await restored.RestoreAsync(CancellationToken.None);
        Assert.Equal((SessionRestoreKind.Authenticated, true), (outcome.Kind, outcome.IsTerminal));
        Assert.Equal("a3", await restored.GetAccessTokenAsync(false, CancellationToken.None));

        // A refresh token that was rotated away is refused, and the restore signs out.
        var stale = new MemoryCredentials { RefreshToken = "r1", User = new("u1", "ada@example.test") };
        // The counter now expects "r3", so the stored "r1" is refused.
        Assert.Equal(SessionRestoreKind.SignInRequired, (await new SessionCoordinator(api, stale).RestoreAsync(CancellationToken.None)).Kind);
        // The refused restore also deletes the stored refresh token.
        Assert.Null(stale.RefreshToken);

        await restored.LogoutAsync(CancellationToken.None);
        // Logout clears the session and both stored values.
        Assert.Equal((false, null, null), (restored.Session.IsAuthenticated, store.RefreshToken, store.User));
        Assert.Equal(SessionRestoreKind.SignInRequired, (await restored.RestoreAsync(CancellationToken.None)).Kind);

        // Registering works after logout and signs the new account in.
        await restored.RegisterAsync("bo@example.test", "pw", "123456", "INVITE", CancellationToken.None);
        Assert.Equal(("INVITE", "bo@example.test"), (api.LastInvitation, restored.Session.User!.Email));
        Assert.Equal(60, (await restored.SendEmailCodeAsync("bo@example.test", "reset", "en", CancellationToken.None)).CooldownSeconds);
        await restored.ResetPasswordAsync("bo@example.test", "123456", "new", CancellationToken.None);
    }

    [Fact]
    public async Task InputTranslationStreamsValidatedEventsWithTheTerminalLast()
    {
        // Builds a data payload whose type carries the input_translation prefix.
        static string Event(string type, string body) => $$"""{"type":"input_translation.{{type}}",{{body}}}""";
        var handler = new RouteHandler((_, _) => RouteHandler.Events(
            ("input_translation.classified", Event("classified", "\"seq\":1,\"selectionType\":\"sentence\"")),
            ("input_translation.language", Event("language", "\"seq\":2,\"code\":\"en\",\"name\":\"English\"")),
            ("input_translation.field.delta", Event("field.delta", "\"seq\":3,\"field\":\"sentence.translation\",\"delta\":\"你好\"")),
            ("input_translation.completed", Event("completed", "\"seq\":4,\"requestId\":\"q\",\"outcome\":\"translated\",\"selectionType\":\"sentence\",\"language\":{\"code\":\"en\",\"name\":\"English\"},\"sentence\":{\"translation\":\"你好\"},\"translatorProvider\":\"p\""))));
        // FixedToken supplies the bearer value, so this test needs no signed-in session.
        var client = new InputTranslateApiClient(new HttpClient(handler), new FixedToken(), Options);

        var events = await client.StreamAsync("hello there", "zh-Hans", null, "en-GB", CancellationToken.None).ToListAsync();

        // All four events are yielded in sequence order, ending with the completed event.
        Assert.Equal([1, 2, 3, 4], events.Select(e => e.Sequence));
        Assert.IsType<InputTranslationCompletedEvent>(events[^1]);
        var body = JsonDocument.Parse(handler.Bodies[0]).RootElement;
        // The request body names the text, target language and English pronunciation.
        Assert.Equal(("hello there", "zh-Hans", "en-GB"), (body.GetProperty("inputText").GetString(), body.GetProperty("targetLang").GetString(), body.GetProperty("englishPronunciation").GetString()));
        Assert.EndsWith("v1/input-translation/stream", handler.Requests[0].RequestUri!.AbsolutePath);

        var outOfOrder = new InputTranslationStreamValidator();
        outOfOrder.Consume(new InputTranslationClassifiedEvent(1, InputTranslationSelectionType.Sentence));
        // Jumping from sequence 1 to 3 is refused as a protocol error.
        Assert.Throws<InputTranslationProtocolException>(() => outOfOrder.Consume(new InputTranslationFieldDeltaEvent(3, "sentence.translation", "x")));
        var unfinished = new InputTranslationStreamValidator();
        unfinished.Consume(new InputTranslationClassifiedEvent(1, InputTranslationSelectionType.Sentence));
        // Finishing after only a classified event, with no terminal event, counts as an
        // interruption.
        Assert.Throws<InputTranslationStreamInterruptedException>(unfinished.Finish);
        // A 5001-character input is refused with a LookupException.
        await Assert.ThrowsAsync<QuavoLio.Core.Lookup.LookupException>(async () =>
            await client.StreamAsync(new string('x', 5001), "zh-Hans", null, "en-US", CancellationToken.None).ToListAsync());
    }

    [Fact]
    public void SelectTranslationParserDispatchesEventsAndRefusesMismatchedNames()
    {
        var parser = new SelectTranslationSSEParser();
        // Lines only collect fields; nothing is returned until a blank line ends the event.
        Assert.Null(parser.ConsumeLine("event: select_translation.error"));
        Assert.Null(parser.ConsumeLine("""data: {"type":"select_translation.error","seq":2,"code":"busy","message":"Busy.","retryable":true}"""));
        var error = Assert.IsType<SelectTranslationErrorEvent>(parser.ConsumeLine(""));
        // An error event is terminal and carries its sequence, code and retryable flag.
        Assert.Equal((2, "busy", true), (error.Sequence, error.Failure.Code, error.IsTerminal));

        parser.ConsumeLine("event: select_translation.language");
        // The event name says language but the data's type says classified.
        parser.ConsumeLine("""data: {"type":"select_translation.classified","seq":1,"selectionType":"sentence"}""");
        // No blank line ended that event, so Finish handles the pending event and refuses the name
        // mismatch.
        Assert.Throws<SelectTranslationProtocolException>(() => parser.Finish());
        // A parser with nothing pending finishes with null.
        Assert.Null(new SelectTranslationSSEParser().Finish());
    }

    [Fact]
    public async Task ReferralCodeIsFetchedWithTheBearerTokenAndBadAnswersAreRefused()
    {
        var handler = new RouteHandler((request, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("""{"invitationCode":"ABC123","invitationUrls":{"zh":"https://x.test/zh/ABC123","en":"https://x.test/en/ABC123"},"rewardDays":7,"rewardDaysByTier":{"pro":7}}""",
                System.Text.Encoding.UTF8, "application/json")
        });
        var code = await new ReferralApiClient(new HttpClient(handler), new FixedToken(), Options).FetchCodeAsync(CancellationToken.None);
        Assert.Equal(("ABC123", 7), (code.InvitationCode, code.RewardDays));
        // The code is requested with POST and the provider's bearer token.
        Assert.Equal((HttpMethod.Post, "/v1/referrals/code", "token"), (handler.Requests[0].Method, handler.Requests[0].RequestUri!.AbsolutePath, handler.Requests[0].Headers.Authorization!.Parameter));

        var limited = new RouteHandler((_, _) => new HttpResponseMessage(HttpStatusCode.TooManyRequests));
        var error = await Assert.ThrowsAsync<ReferralApiException>(() => new ReferralApiClient(new HttpClient(limited), new FixedToken(), Options).FetchCodeAsync(CancellationToken.None));
        // A 429 maps to RateLimited.
        Assert.Equal(ReferralFailureKind.RateLimited, error.Kind);

        // The handler throws instead of answering, like a refused connection; the client reports
        // this as a Network failure.
        var refused = new RouteHandler((_, _) => throw new HttpRequestException("Connection refused."));
        error = await Assert.ThrowsAsync<ReferralApiException>(() => new ReferralApiClient(new HttpClient(refused), new FixedToken(), Options).FetchCodeAsync(CancellationToken.None));
        Assert.Equal(ReferralFailureKind.Network, error.Kind);
    }

    [Fact]
    public async Task RouterPrefersTheFasterRouteAndTheHandlerRewritesHosts()
    {
        var storage = new MemoryRouteStorage();
        // Probes report 300 for Direct and 90 for Cloudflare; the lower value wins below.
        var speeds = new Dictionary<NetworkRoute, double> { [NetworkRoute.Direct] = 300, [NetworkRoute.Cloudflare] = 90 };
        var now = 1_000_000d;
        await using var router = new AutomaticNetworkRouter(new NetworkRouteStore(storage),
            _ => Task.FromResult<INetworkProbeSession>(new ProbeFake(speeds)), clock: () => now, random: () => 0.1);
        router.SetAvailability(online: true, restricted: false);

        await router.EvaluateAsync();

        Assert.Equal(NetworkRoute.Cloudflare, router.EffectiveRoute);
        // The chosen route is also written to storage as the preferred route.
        Assert.Contains("\"preferred\":1", storage.Json);
        var direct = new Uri("https://api.direct-route.example/quavolio/v1/lookup/stream");
        var seen = new RouteHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK));
        await new HttpClient(new AutomaticRoutingHandler(router, seen)).PostAsync(direct, null);
        // Because the relay route is in effect, the handler sends a request for the direct host to
        // the relay host instead.
        Assert.Equal("api.relay-route.example", seen.Requests[0].RequestUri!.Host);

        // Cold probes of 100 and 110 are close enough to give a Neutral verdict.
        Assert.Equal(RoundVerdict.Neutral, NetworkRoutePolicy.Verdict([new(NetworkRoute.Direct, ProbeConnection.Cold, 100, false), new(NetworkRoute.Cloudflare, ProbeConnection.Cold, 110, false)], new HashSet<NetworkRoute>()));
        // With only a Direct sample and Cloudflare in the second argument's set, the verdict is
        // Direct.
        Assert.Equal(RoundVerdict.Direct, NetworkRoutePolicy.Verdict([new(NetworkRoute.Direct, ProbeConnection.Cold, 900, false)], new HashSet<NetworkRoute> { NetworkRoute.Cloudflare }));
        // With one verdict for each route plus one Neutral, Choice returns Direct, the route
        // passed as its second argument.
        Assert.Equal(NetworkRoute.Direct, NetworkRoutePolicy.Choice([RoundVerdict.Cloudflare, RoundVerdict.Neutral, RoundVerdict.Direct], NetworkRoute.Direct));
    }

    [Fact]
    public async Task DisabledApplicationsAreSavedAndReadBackFromTheJsonFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"quavolio-apps-{Guid.NewGuid():N}.json");
        var editor = new DisabledApplicationsEditor(new DisabledApplicationsStore(path));
        var app = new DisabledApplication(Path.GetFullPath("/opt/apps/Editor.exe"), " Editor ");
        // The same application is passed twice; the reload below finds a single entry.
        var result = await editor.AddAsync([app, app], []);
        Assert.Equal(ApplicationEditStatus.Saved, result.Status);

        var reloaded = new DisabledApplicationsStore(path);
        await reloaded.LoadAsync();
        // The display name was stored trimmed.
        Assert.Equal("Editor", Assert.Single(reloaded.Applications).DisplayName);
        await File.WriteAllTextAsync(path, "{broken");
        await reloaded.LoadAsync();
        // A file that cannot be parsed marks the store as ReadFailed.
        Assert.True(reloaded.ReadFailed);
        // A store whose read failed refuses further additions with IOException.
        await Assert.ThrowsAsync<IOException>(() => reloaded.AddAsync([app]));
        File.Delete(path);
    }

    private sealed class FixedToken : IAccessTokenProvider
    {
        /// <summary>
        /// Ignores forceRefresh and always returns the same token.
        /// </summary>
        public ValueTask<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) => ValueTask.FromResult("token");
    }

    private sealed class MemoryRouteStorage : INetworkRouteStateStorage
    {
        /// <summary>
        /// Keeps the last JSON written so the test can check what the router saved.
        /// </summary>
        public string? Json;
        public string? Read() => Json;
        public void Write(string json) => Json = json;
    }

    private sealed class ProbeFake(Dictionary<NetworkRoute, double> speeds) : INetworkProbeSession
    {
        /// <summary>
        /// Every sample is a cold connection with the route's fixed value and the last flag set to
        /// false.
        /// </summary>
        public Task<RouteProbeSample> SendAsync(NetworkRoute route, CancellationToken cancellationToken) =>
            Task.FromResult(new RouteProbeSample(route, ProbeConnection.Cold, speeds[route], false));

        public void Dispose()
        {
        }
    }
}
