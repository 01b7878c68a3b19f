/*
 * Drives Core's account, streaming, membership and pronunciation clients through RouteHandler, an
 * in-memory HttpMessageHandler that answers by request path or call count and records every
 * request and body it receives. Each test then checks the requests sent and the typed results or
 * failures that come back. Most tests sign in first through SignedInAsync, whose fake account
 * service issues "a1" and then "a2" after one forced refresh, so tests of the 401 retry can tell
 * both bearer values apart. The settings test works in its own temporary folder and removes it at
 * the end.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Membership;
using QuavoLio.Core.Networking;
using QuavoLio.Core.SelectTranslate;
using QuavoLio.Core.Settings;

namespace QuavoLio.Tests.Core;

/// <summary>Core's account, select translation, membership and pronunciation clients, and the settings store.</summary>
public class AccountClientsTests
{
    /// <summary>
    /// Base address shared by every client here; requests only reach RouteHandler, so tests match
    /// on the paths built from it.
    /// </summary>
    private static readonly LookupApiOptions Options = new(new Uri("http://127.0.0.1:5099/"));

    /// <summary>
    /// Wraps a raw JSON string in a response with the given status, labelled as UTF-8
    /// application/json.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Uses "right", the only password RotatingAuthApi accepts, so the session starts with access
    /// token "a1" and refresh token "r1".
    /// </summary>
    private static async Task<SessionCoordinator> SignedInAsync()
    {
        var session = new SessionCoordinator(new RotatingAuthApi(), new MemoryCredentials());
        await session.LoginAsync("ada@example.test", "right", CancellationToken.None);
        return session;
    }

    [Fact]
    public async Task AccountCallsPostJsonAndRefusalsBecomeTheirKinds()
    {
        // Routes by path: login succeeds, refresh gets 401 with an errorCode, email-code gets 503,
        // and every other path (here register) gets 400 with only a detail.
        var handler = new RouteHandler((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/v1/auth/login" => Json(HttpStatusCode.OK, """{"accessToken":"a1","refreshToken":"r1","user":{"id":"u1","email":"ada@example.test"}}"""),
            "/v1/auth/refresh" => Json(HttpStatusCode.Unauthorized, """{"errorCode":"invalid_refresh_token","detail":"Spent."}"""),
            "/v1/auth/email-code" => Json(HttpStatusCode.ServiceUnavailable, "{}"),
            _ => Json(HttpStatusCode.BadRequest, """{"detail":"The code is wrong."}""")
        });
        var credentials = new MemoryCredentials();
        // Uses the real AuthApiClient over the fake handler, so the JSON wire format and the
        // mapping from status to failure kind are what this test covers.
        var session = new SessionCoordinator(new AuthApiClient(new HttpClient(handler), Options), credentials);

        // The email is padded with spaces, and the body check below shows the client sends it
        // trimmed.
        await session.LoginAsync(" ada@example.test ", "secret-1", CancellationToken.None);
        Assert.Equal(("u1", "r1"), (session.Session.User!.Id, credentials.RefreshToken));
        // Bodies[0] is the login request, the first call through the handler.
        Assert.Equal("ada@example.test", JsonDocument.Parse(handler.Bodies[0]).RootElement.GetProperty("email").GetString());

        // A spent refresh token signs the account out.
        var refused = await Assert.ThrowsAsync<AuthException>(async () => await session.GetAccessTokenAsync(true, CancellationToken.None));
        // The errorCode chooses the kind and the detail becomes the exception message.
        Assert.Equal((AuthFailureKind.InvalidRefreshToken, "Spent."), (refused.Kind, refused.Message));
        // The refused refresh also clears the session.
        Assert.False(session.Session.IsAuthenticated);

        // A 400 that has no errorCode maps to InvalidCredentials and keeps its detail as the
        // message.
        var wrongCode = await Assert.ThrowsAsync<AuthException>(() => session.RegisterAsync("bo@example.test", "secret-12", "000000", "INVITE", CancellationToken.None));
        Assert.Equal((AuthFailureKind.InvalidCredentials, "The code is wrong."), (wrongCode.Kind, wrongCode.Message));
        // Bodies[^1] is the register request; the invitation code is sent under "invitationCode".
        Assert.Equal("INVITE", JsonDocument.Parse(handler.Bodies[^1]).RootElement.GetProperty("invitationCode").GetString());
        // A 503 with an empty JSON body maps to ServiceUnavailable.
        Assert.Equal(AuthFailureKind.ServiceUnavailable, (await Assert.ThrowsAsync<AuthException>(() => session.SendEmailCodeAsync("bo@example.test", "register", "en", CancellationToken.None))).Kind);
        // An email that is blank after trimming raises ArgumentException, not AuthException.
        await Assert.ThrowsAsync<ArgumentException>(() => session.LoginAsync(" ", "secret-1", CancellationToken.None));
    }

    [Fact]
    public async Task SelectTranslationStreamsToItsTerminalEventRetriesA401AndRefusesBlankOrCutStreams()
    {
        // Returns an SSE event name and a data payload whose "type" repeats the same name, so name
        // and type agree.
        static (string, string) Event(string type, string body) => ($"select_translation.{type}", $$"""{"type":"select_translation.{{type}}",{{body}}}""");
        var cut = false;
        // Only the first request through this handler (count 1) is refused with 401. Later
        // requests stream classified, completed and language, or, once cut is set, only classified
        // with no terminal event.
        var handler = new RouteHandler((_, count) => count == 1
            ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
            : cut
                ? RouteHandler.Events(Event("classified", "\"seq\":1,\"selectionType\":\"sentence\""))
                : RouteHandler.Events(
                    Event("classified", "\"seq\":1,\"selectionType\":\"word_phrase\""),
                    Event("completed", "\"seq\":2,\"requestId\":\"q\",\"outcome\":\"translated\",\"selectionType\":\"word_phrase\",\"word\":{\"lookupText\":\"hello\",\"meaning\":\"你好\"}"),
                    Event("language", "\"seq\":3,\"code\":\"en\",\"name\":\"English\"")));
        // The signed-in session is the token source, so a 401 can make the client force a refresh
        // from "a1" to "a2".
        var client = new SelectTranslateApiClient(new HttpClient(handler), await SignedInAsync(), Options);

        var events = await client.StreamAsync("hello", "zh-Hans", "", "en-GB", CancellationToken.None).ToListAsync();

        Assert.Equal("你好", Assert.IsType<SelectTranslationCompletedEvent>(events[^1]).Completion.Word!.Meaning);
        // Only two events arrive, because the stream stops at the completed event and the language
        // event after it is never yielded.
        Assert.Equal(2, events.Count);
        // The first attempt carried "a1"; after the 401 the client resent the request with the
        // refreshed "a2".
        Assert.Equal(("a1", "a2"), (handler.Requests[0].Headers.Authorization!.Parameter, handler.Requests[1].Headers.Authorization!.Parameter));
        Assert.Equal("/v1/select-translation/stream", handler.Requests[1].RequestUri!.AbsolutePath);
        // Bodies[1] is the retried request, which carries the selection as "selectedText".
        Assert.Equal("hello", JsonDocument.Parse(handler.Bodies[1]).RootElement.GetProperty("selectedText").GetString());

        // From here on the handler's stream ends after classified with no terminal event, and the
        // client reports this as an interruption.
        cut = true;
        await Assert.ThrowsAsync<SelectTranslationStreamInterruptedException>(async () => await client.StreamAsync("a b", "zh-Hans", "", "en-US", CancellationToken.None).ToListAsync());
        // Whitespace-only selected text is refused as a Protocol lookup failure.
        var blank = await Assert.ThrowsAsync<LookupException>(async () => await client.StreamAsync("  ", "zh-Hans", "", "en-US", CancellationToken.None).ToListAsync());
        Assert.Equal(LookupFailureKind.Protocol, blank.Kind);
    }

    [Fact]
    public async Task MembershipStatusIsReadWithTheBearerTokenAndAnInconsistentAnswerIsRefused()
    {
        // 47 remaining equals limit minus used (50 − 3); the variant below sets it to 50, which
        // breaks that agreement.
        const string Free = """{"plan":{"code":"free"},"quota":{"mode":"metered","used":3,"limit":50,"remaining":47,"periodStart":"2026-12-01T00:00:00Z","resetAt":"2026-12-31T00:00:00Z"},"entitlement":{"proExpiresAt":null,"seedGrantedAt":null},"serverTime":"2026-12-18T10:00:00Z"}""";
        var body = Free;
        // The lambda reads body at each call, so reassigning body changes the next response.
        var handler = new RouteHandler((_, _) => Json(HttpStatusCode.OK, body));
        var client = new MembershipStatusApiClient(new HttpClient(handler), await SignedInAsync(), Options);

        var status = await client.FetchStatusAsync(CancellationToken.None);

        Assert.Equal((MembershipPlanCode.Free, 47), (status.Plan.Code, status.Quota.Remaining));
        // Status is read with GET and the session's current bearer token "a1".
        Assert.Equal((HttpMethod.Get, "/v1/membership/status", "a1"), (handler.Requests[0].Method, handler.Requests[0].RequestUri!.AbsolutePath, handler.Requests[0].Headers.Authorization!.Parameter));
        // With remaining 50 against used 3 and limit 50, the figures disagree and the client
        // throws InvalidResponse.
        body = Free.Replace("\"remaining\":47", "\"remaining\":50");
        Assert.Equal(MembershipStatusFailureKind.InvalidResponse, (await Assert.ThrowsAsync<MembershipStatusApiException>(() => client.FetchStatusAsync(CancellationToken.None))).Kind);
    }

    [Fact]
    public async Task PronunciationIsAskedForItsWordLanguageAndSpeedAndFailuresCarryTheirKind()
    {
        var failing = false;
        // failing is read at each call, so setting it to true turns every later answer into a 502.
        var handler = new RouteHandler((_, _) => failing
            ? Json(HttpStatusCode.BadGateway, "{}")
            : Json(HttpStatusCode.OK, """{"lookupText":"hello","phonetic":"/həˈləʊ/","pronunciationUrl":"https://audio.test/slow/neural/Amy/hello.mp3","pronunciationSpeed":"slow"}"""));
        var client = new PronunciationApiClient(new HttpClient(handler), await SignedInAsync(), Options);

        // The word is padded with spaces; the recorded body below holds it trimmed.
        var speech = await client.GetPronunciationAsync(" hello ", "en-GB", "slow", CancellationToken.None);

        Assert.True(speech.MatchesSpeed("slow"));
        var request = JsonDocument.Parse(handler.Bodies[0]).RootElement;
        // The request names the word, its pronunciation language and its speed as separate JSON
        // fields.
        Assert.Equal(("hello", "en-GB", "slow"), (request.GetProperty("lookupText").GetString(), request.GetProperty("pronunciationLang").GetString(), request.GetProperty("pronunciationSpeed").GetString()));
        failing = true;
        // A 502 maps to a Server failure that is marked retryable.
        var error = await Assert.ThrowsAsync<PronunciationException>(() => client.GetPronunciationAsync("hello", "en-GB", "normal", CancellationToken.None));
        Assert.Equal((LookupFailureKind.Server, true), (error.Failure.Kind, error.Failure.Retryable));
        // The handler still answers 502, yet asking for "fast" gives Protocol rather than Server,
        // so the requested speed is what decides this failure's kind.
        Assert.Equal(LookupFailureKind.Protocol, (await Assert.ThrowsAsync<PronunciationException>(() => client.GetPronunciationAsync("hello", "en-GB", "fast", CancellationToken.None))).Failure.Kind);
    }

    [Fact]
    public async Task SettingsAreSavedReadBackAndRecoveredFromTheBackupOrDefaults()
    {
        // A unique folder per run keeps test runs from sharing settings files.
        var folder = Path.Combine(Path.GetTempPath(), $"quavolio-settings-{Guid.NewGuid():N}");
        var store = new JsonSettingsStore(folder);
        var none = CancellationToken.None;
        // Nothing is stored yet, so the load reports first-run defaults.
        Assert.Equal(SettingsRecoveryKind.FirstRunDefaults, (await store.LoadWithRecoveryAsync(none)).RecoveryKind);
        await store.SaveAsync(AppSettings.Default with { TargetLanguage = "ja" }, none);
        // Two saves in a row leave the first ("ja") in the backup file, and the mixed-case "EN-gb"
        // is stored normalized as "en-GB".
        await store.SaveAsync(AppSettings.Default with { TargetLanguage = "de", EnglishPronunciation = "EN-gb" }, none);
        var loaded = await store.LoadWithRecoveryAsync(none);
        Assert.Equal((SettingsRecoveryKind.Normal, "de", "en-GB"), (loaded.RecoveryKind, loaded.Settings.TargetLanguage, loaded.Settings.EnglishPronunciation));

        // Corrupting the main file makes the next load fall back to the backup holding the first
        // save.
        await File.WriteAllTextAsync(Path.Combine(folder, "settings.json"), "{broken");
        var restored = await store.LoadWithRecoveryAsync(none);
        Assert.Equal((SettingsRecoveryKind.RestoredBackup, "ja"), (restored.RecoveryKind, restored.Settings.TargetLanguage));
        // The corrupt content is kept in a separate file whose path the result reports.
        Assert.Equal("{broken", await File.ReadAllTextAsync(restored.PreservedCorruptFile!));

        // "null" and "[]" both fail to parse as settings, so with main file and backup both
        // unusable the store returns defaults.
        await File.WriteAllTextAsync(Path.Combine(folder, "settings.json"), "null");
        await File.WriteAllTextAsync(Path.Combine(folder, "settings.json.bak"), "[]");
        var defaults = await store.LoadWithRecoveryAsync(none);
        Assert.Equal((SettingsRecoveryKind.DefaultsAfterCorruption, AppSettings.Default.TargetLanguage), (defaults.RecoveryKind, defaults.Settings.TargetLanguage));

        // Removes every file the store wrote, including the preserved corrupt copy, so the folder
        // is empty and can be deleted.
        await store.DeleteArtifactsAsync(none);
        Assert.Empty(Directory.GetFiles(folder));
        Directory.Delete(folder);
    }
}
