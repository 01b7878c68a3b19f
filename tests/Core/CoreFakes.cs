/*
 * Test doubles shared by the Core tests: an HTTP handler that records each request and answers
 * from a callback, in-memory credential and user stores, an account service whose refresh tokens
 * rotate, and a lookup platform that records what it is asked to show. RotatingAuthApi and
 * MemoryCredentials together let SessionCoordinator log in, refresh and restore without any I/O.
 * The Requests and Bodies recorded by RouteHandler are what most assertions read.
 */
using System.Net;
using System.Text;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Lookup;
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Tests.Core;

/// <summary>Serves the API routes from a function of the request, as the tests lay them out.</summary>
internal sealed class RouteHandler(Func<HttpRequestMessage, int, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Requests and Bodies grow together, so Bodies[i] is the content of Requests[i].
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string> Bodies { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // Blocks on .Result to read the content before answering; a request with no content
        // records an empty string.
        Bodies.Add(request.Content?.ReadAsStringAsync(cancellationToken).Result ?? string.Empty);
        // The count is one-based and includes this request, so count == 1 means the first call
        // through this handler.
        return Task.FromResult(respond(request, Requests.Count));
    }

    public static HttpResponseMessage Events(params (string Name, string Data)[] events)
    {
        // Each pair becomes an "event:" line and a "data:" line, and the blank line after them
        // ends that event. For example ("done", "{}") gives "event: done\ndata: {}\n\n". All
        // events go out in one buffered response.
        var body = string.Concat(events.Select(e => $"event: {e.Name}\ndata: {e.Data}\n\n"));
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "text/event-stream") };
    }
}

/// <summary>
/// Keeps the refresh token and user in plain properties, so tests can seed a stale session and read
/// back what login, refresh or logout left; each delete sets its value to null.
/// </summary>
internal sealed class MemoryCredentials : ICredentialStore, IAuthUserStore
{
    public string? RefreshToken { get; set; }
    public AuthUser? User { get; set; }
    public Task<string?> ReadRefreshTokenAsync(CancellationToken cancellationToken) => Task.FromResult(RefreshToken);
    public Task WriteRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken) { RefreshToken = refreshToken; return Task.CompletedTask; }
    public Task DeleteRefreshTokenAsync(CancellationToken cancellationToken) { RefreshToken = null; return Task.CompletedTask; }
    public ValueTask<AuthUser?> ReadUserAsync(CancellationToken cancellationToken) => ValueTask.FromResult(User);
    public ValueTask WriteUserAsync(AuthUser user, CancellationToken cancellationToken) { User = user; return ValueTask.CompletedTask; }
    public ValueTask DeleteUserAsync(CancellationToken cancellationToken) { User = null; return ValueTask.CompletedTask; }
}

/// <summary>An account service that rotates refresh tokens: "r1" gives "a2"/"r2", and so on.</summary>
internal sealed class RotatingAuthApi : IInvitationAuthApiClient
{
    private static readonly AuthUser Ada = new("u1", "ada@example.test");
    /// <summary>
    /// A public field so Interlocked can increment it and tests can read the total number of
    /// refresh calls.
    /// </summary>
    public int Refreshes;
    public string? LastInvitation;
    /// <summary>
    /// When set, each refresh waits on this task, so a test can start several callers and release
    /// them together.
    /// </summary>
    public TaskCompletionSource? RefreshGate { get; set; }

    /// <summary>
    /// Any email succeeds with password "right"; every other password fails as InvalidCredentials.
    /// </summary>
    public Task<AuthTokenPair> LoginAsync(string email, string password, CancellationToken cancellationToken) =>
        password == "right" ? Task.FromResult(new AuthTokenPair("a1", "r1", Ada))
            : Task.FromException<AuthTokenPair>(new AuthException(AuthFailureKind.InvalidCredentials, "Wrong password."));

    public Task<AuthTokenPair> RegisterAsync(string email, string password, string code, CancellationToken cancellationToken) =>
        RegisterAsync(email, password, code, null, cancellationToken);

    public Task<AuthTokenPair> RegisterAsync(string email, string password, string code, string? invitationCode, CancellationToken cancellationToken)
    {
        // Stored so a test can check which invitation code reached the service.
        LastInvitation = invitationCode;
        return Task.FromResult(new AuthTokenPair("a1", "r1", new AuthUser("u2", email)));
    }

    public async Task<AuthTokenPair> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        // Waiting happens before the counter moves, so callers held at the gate have not yet taken
        // a number.
        if (RefreshGate is { } gate) await gate.Task;
        // The expected token comes from the count. On the first refresh next is 2, so only "r1" is
        // accepted and "a2"/"r2" are issued; the second expects "r2". A refused call still
        // advances the counter.
        var next = Interlocked.Increment(ref Refreshes) + 1;
        if (refreshToken != $"r{next - 1}") throw new AuthException(AuthFailureKind.InvalidRefreshToken, "Refresh token reused.");
        // No user is returned, so a session that refreshes keeps the user it already has.
        return new AuthTokenPair($"a{next}", $"r{next}", null);
    }

    public Task<EmailCodeReceipt> SendEmailCodeAsync(string email, string purpose, string locale, CancellationToken cancellationToken) =>
        Task.FromResult(new EmailCodeReceipt(60, 600));

    public Task ResetPasswordAsync(string email, string code, string password, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task LogoutAsync(string refreshToken, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Captures a fixed PNG-sized buffer and records every state the coordinator shows.</summary>
internal sealed class RecordingPlatform(Func<LookupTriggerContext, CaptureResult>? capture = null) : ILookupPlatform
{
    /// <summary>
    /// ShowAsync appends under a lock on the list itself; tests read it after the lookup has
    /// finished.
    /// </summary>
    public List<LookupPresentationState> Shown { get; } = [];
    public int Closed;

    public ValueTask<CaptureResult> CaptureAsync(LookupTriggerContext context, CancellationToken token) =>
        ValueTask.FromResult(capture?.Invoke(context) ?? Capture());

    public ValueTask ShowAsync(LookupPresentationState state, CancellationToken token)
    {
        lock (Shown) Shown.Add(state);
        return ValueTask.CompletedTask;
    }

    public ValueTask CloseAsync(CancellationToken token)
    {
        Closed++;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Each call builds a new result holding a new byte array.
    /// </summary>
    public static CaptureResult Capture() =>
        new(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }, 40, 20, 10, 5, "dxgi", 0, "srgb", 1, 1, 1);

    public static LookupTriggerContext Trigger() => new(1, 100, 50, "auto", "zh-Hans", string.Empty, 96);
}
