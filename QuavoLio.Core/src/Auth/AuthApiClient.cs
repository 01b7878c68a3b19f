/*
 * Sends the account calls (login, registration, token refresh, email code, password reset and
 * logout) as JSON POSTs, each bounded by its own deadline linked to the caller's token. Public
 * methods check and trim their arguments and then go through PostAsync. PostAsync maps transport
 * failures, the deadline and unsuccessful statuses to AuthException kinds. The token and receipt
 * calls then read the JSON body through ReadAsync and treat a missing required value as a server
 * error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;

namespace QuavoLio.Core.Auth;

/// <summary>
/// The account service: JSON requests under <c>v1/auth/</c>. A refused request becomes the
/// <see cref="AuthException"/> kind of the call (wrong credentials or code, or a spent refresh
/// token); transport, deadline and server failures become their own kinds.
/// </summary>
public sealed class AuthApiClient : IInvitationAuthApiClient
{
    /// <summary>
    /// Each PostAsync call starts its own 30-second deadline, measured on the injected
    /// TimeProvider.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null members, such as an
    /// absent invitation code, are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient httpClient;
    private readonly LookupApiOptions options;
    private readonly TimeProvider timeProvider;

    public AuthApiClient(HttpClient httpClient, LookupApiOptions options, TimeProvider? timeProvider = null)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        // A fake TimeProvider can be passed in to drive the request deadline.
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public Task<AuthTokenPair> LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrEmpty(password);
        // Only the email is trimmed; the password is sent exactly as given, so surrounding spaces
        // count, and a whitespace-only password passes the check.
        return ReadTokensAsync("v1/auth/login", new { email = email.Trim(), password }, AuthFailureKind.InvalidCredentials, cancellationToken);
    }

    /// <summary>
    /// Registers without an invitation; the invitation member is then omitted from the request
    /// body.
    /// </summary>
    public Task<AuthTokenPair> RegisterAsync(string email, string password, string code, CancellationToken cancellationToken) =>
        RegisterAsync(email, password, code, null, cancellationToken);

    public Task<AuthTokenPair> RegisterAsync(string email, string password, string code, string? invitationCode, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrEmpty(password);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // A blank invitation code is sent as absent rather than as empty text.
        var invitation = string.IsNullOrWhiteSpace(invitationCode) ? null : invitationCode.Trim();
        return ReadTokensAsync("v1/auth/register", new { email = email.Trim(), password, code = code.Trim(), invitationCode = invitation },
            AuthFailureKind.InvalidCredentials, cancellationToken);
    }

    public Task<AuthTokenPair> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        return ReadTokensAsync("v1/auth/refresh", new { refreshToken }, AuthFailureKind.InvalidRefreshToken, cancellationToken);
    }

    public async Task<EmailCodeReceipt> SendEmailCodeAsync(string email, string purpose, string locale, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        using var response = await PostAsync("v1/auth/email-code", new { email = email.Trim(), purpose, locale }, AuthFailureKind.InvalidCredentials, cancellationToken).ConfigureAwait(false);
        var receipt = await ReadAsync<EmailCodeReceipt>(response, cancellationToken).ConfigureAwait(false);
        // A receipt needs a non-negative cooldown and a positive expiry: cooldown 0 with expiry
        // 600 passes, while expiry 0 is treated as an unexpected answer.
        return receipt.CooldownSeconds >= 0 && receipt.ExpiresInSeconds > 0
            ? receipt
            : throw InvalidResponse(null);
    }

    public async Task ResetPasswordAsync(string email, string code, string password, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrEmpty(password);
        // The success body is ignored; the response is only disposed.
        using var _ = await PostAsync("v1/auth/password-reset", new { email = email.Trim(), code = code.Trim(), password }, AuthFailureKind.InvalidCredentials, cancellationToken).ConfigureAwait(false);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        using var _ = await PostAsync("v1/auth/logout", new { refreshToken }, AuthFailureKind.InvalidRefreshToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<AuthTokenPair> ReadTokensAsync(string path, object body, AuthFailureKind refusal, CancellationToken cancellationToken)
    {
        using var response = await PostAsync(path, body, refusal, cancellationToken).ConfigureAwait(false);
        var tokens = await ReadAsync<AuthTokenPair>(response, cancellationToken).ConfigureAwait(false);
        // Both tokens must be non-blank; the user may be absent, but if it is sent it needs an id
        // and an email, otherwise the answer counts as a server error.
        return string.IsNullOrWhiteSpace(tokens.AccessToken) || string.IsNullOrWhiteSpace(tokens.RefreshToken) ||
               tokens.User is { } user && (string.IsNullOrWhiteSpace(user.Id) || string.IsNullOrWhiteSpace(user.Email))
            ? throw InvalidResponse(null)
            : tokens;
    }

    /// <summary>Posts within <see cref="RequestTimeout"/> and returns only a successful response.</summary>
    private async Task<HttpResponseMessage> PostAsync(string path, object body, AuthFailureKind refusal, CancellationToken cancellationToken)
    {
        // Linking the caller's token with the deadline lets either one stop the send; the catch
        // clauses below tell which one fired.
        using var deadline = new CancellationTokenSource(RequestTimeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        using var request = options.CreateRequest(HttpMethod.Post, path);
        request.Headers.Accept.Add(new("application/json"));
        request.Content = JsonContent.Create(body, options: JsonOptions);
        HttpResponseMessage response;
        try
        {
            // Cancellation becomes Timeout only when the deadline fired and the caller did not
            // cancel; a cancellation by the caller propagates unchanged as
            // OperationCanceledException.
            response = await httpClient.SendAsync(request, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            throw new AuthException(AuthFailureKind.Timeout, "The account service did not answer in time.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new AuthException(AuthFailureKind.Network, "The account service could not be reached.", exception);
        }
        if (response.IsSuccessStatusCode)
        {
            // The returned success response belongs to the caller, who must dispose it.
            return response;
        }
        // Error bodies are read and disposed here, under the caller's token alone. If the body is
        // not an error object, the fallback code auth_refused is used with a message carrying the
        // status number, for example "HTTP 401".
        using (response)
        {
            LookupFailureParser.TryParseFailure(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), "auth_refused",
                $"The account service refused the request (HTTP {(int)response.StatusCode}).", out var failure);
            // 503 and 429 become ServiceUnavailable, any other status of 500 or above becomes
            // ServerError, and everything else, such as 400 or 401, becomes the calling method's
            // refusal kind.
            var kind = response.StatusCode switch
            {
                HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests => AuthFailureKind.ServiceUnavailable,
                >= HttpStatusCode.InternalServerError => AuthFailureKind.ServerError,
                _ => refusal
            };
            throw new AuthException(kind, failure.Message);
        }
    }

    /// <summary>
    /// A JSON null literal and malformed JSON both end as the same ServerError.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw InvalidResponse(null);
        }
        catch (JsonException exception)
        {
            throw InvalidResponse(exception);
        }
    }

    private static AuthException InvalidResponse(Exception? exception) =>
        new(AuthFailureKind.ServerError, "The account service answered in an unexpected form.", exception);
}
