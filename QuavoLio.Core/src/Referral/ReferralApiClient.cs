/*
 * Requests a referral code with a POST under a 30-second deadline, and turns expected failures
 * into a ReferralApiException carrying a failure kind and a retry hint. FetchCodeAsync links the
 * caller's token with the deadline and calls FetchCoreAsync, which gets a bearer token, sends the
 * request and retries once with a forced token refresh after a 401. SendAsync, ThrowFailureAsync
 * and ReadCodeAsync classify transport, status and body errors. Both body readers go through
 * ReadBoundedAsync, which caps responses at 64 KiB.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Networking;

namespace QuavoLio.Core.Referral;

public sealed class ReferralApiClient : IReferralService
{
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _httpClient;
    private readonly IAccessTokenProvider _tokenProvider;
    private readonly LookupApiOptions _options;
    /// <summary>
    /// When null, TimeProvider.System drives the deadline, so tests can pass their own provider to
    /// control when the timeout fires.
    /// </summary>
    private readonly TimeProvider? _timeProvider;

    public ReferralApiClient(HttpClient httpClient, IAccessTokenProvider tokenProvider, LookupApiOptions options, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        _options = options;
        _timeProvider = timeProvider;
    }

    public async Task<ReferralCode> FetchCodeAsync(CancellationToken cancellationToken)
    {
        // The deadline and the caller's token are combined, so the catch below must work out which
        // of them caused a cancellation.
        using var deadline = new CancellationTokenSource(RequestTimeout, _timeProvider ?? TimeProvider.System);
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            return await FetchCoreAsync(requestCancellation.Token);
        }
        catch (OperationCanceledException exception)
        {
            // Caller cancellation wins and surfaces as the caller's own cancellation. Only a fired
            // deadline becomes a Timeout failure with a 60-second retry hint. Any other
            // cancellation, such as the account-change cancellation from Guard, is rethrown
            // unchanged.
            cancellationToken.ThrowIfCancellationRequested();
            if (deadline.IsCancellationRequested)
            {
                throw new ReferralApiException(ReferralFailureKind.Timeout, "Referral code request timed out.", retryAfterSeconds: 60, inner: exception);
            }

            throw;
        }
        finally
        {
            // Runs before the using declarations dispose the sources, so any work still observing
            // the linked token is told to stop.
            requestCancellation.Cancel();
        }
    }

    // Authentication-only retry: after an unauthorized response the request
    // is sent once more with a renewed token.
    private async Task<ReferralCode> FetchCoreAsync(CancellationToken cancellationToken)
    {
        // With a SessionCoordinator, the guard is captured from the current user id before any
        // request is made. Any other provider gets a guard that always passes.
        var guard = _tokenProvider is SessionCoordinator coordinator
            ? coordinator.CaptureAuthorizationGuard(coordinator.Session.User?.Id)
            : () => true;
        // Attempt 0 uses the cached token. Attempt 1 runs only after a 401 and passes forceRefresh
        // true to GetAccessTokenAsync.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Guard runs before and after each awaited step. A cancellation or a guard failure
            // stops the request before a token, a response or a result from a stale account is
            // used.
            Guard();
            var accessToken = await GetAccessTokenAsync(attempt > 0, cancellationToken);
            Guard();
            // A new request message is built for each attempt, because HttpClient does not send
            // the same HttpRequestMessage twice.
            using var request = _options.CreateRequest(HttpMethod.Post, "v1/referrals/code");
            request.Headers.Authorization = new("Bearer", accessToken);
            request.Headers.Accept.Add(new("application/json"));
            using var response = await SendAsync(request, cancellationToken);
            Guard();
            // The using declaration disposes the first 401 response when continue moves to the
            // next attempt.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                continue;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new ReferralApiException(ReferralFailureKind.Unauthenticated, "Referral code authorization failed.", response.StatusCode);
            }
            if (!response.IsSuccessStatusCode)
            {
                await ThrowFailureAsync(response, cancellationToken);
            }

            var result = await ReadCodeAsync(response, cancellationToken);
            Guard();
            return result;
        }

        // Never reached at run time, because every path through attempt 1 returns or throws; the
        // compiler requires a final statement after the loop.
        throw new ReferralApiException(ReferralFailureKind.Unauthenticated, "Referral code authorization failed.", HttpStatusCode.Unauthorized);

        void Guard()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!guard())
            {
                // The linked token is not cancelled here, so FetchCodeAsync rethrows this
                // exception as plain cancellation rather than converting it to a timeout.
                throw new OperationCanceledException("The referral account changed.", cancellationToken);
            }
        }
    }

    private async Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        try
        {
            // WaitAsync lets cancellation end the wait even if the provider ignores the token.
            var token = await _tokenProvider.GetAccessTokenAsync(forceRefresh, cancellationToken).AsTask().WaitAsync(cancellationToken);
            // A null, empty or whitespace token is treated as unauthenticated rather than being
            // sent as an empty bearer token.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ReferralApiException(ReferralFailureKind.Unauthenticated, "An access token is required.");
            }
            return token;
        }
        catch (ReferralApiException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // Request timeout is converted only by FetchCodeAsync's linked deadline.
            throw;
        }
        catch (Auth.AuthException exception)
        {
            throw new ReferralApiException(ReferralFailureKind.Unauthenticated, "Referral code authentication failed.", inner: exception);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Stays null if SendAsync throws before returning a task, in which case there is no late
        // response to clean up.
        Task<HttpResponseMessage>? pending = null;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is read afterwards
            // through the size-capped reader.
            pending = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return await pending.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            if (pending is not null)
            {
                // Fire-and-forget: if cancellation wins the wait, the send may still finish later,
                // and its response is disposed then.
                _ = DisposeLateResponseAsync(pending);
            }

            throw;
        }
        catch (HttpRequestException exception)
        {
            throw new ReferralApiException(ReferralFailureKind.Network, "Referral code request failed.", retryAfterSeconds: 60, inner: exception);
        }
    }

    private static async Task DisposeLateResponseAsync(Task<HttpResponseMessage> pending)
    {
        try
        {
            var response = await pending.ConfigureAwait(false);
            response.Dispose();
        }
        catch (Exception)
        {
            // The awaiting request has already surfaced its own cancellation or transport failure.
        }
    }

    private static async Task ThrowFailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var message = "Referral code request failed.";
        string? code = null;
        // These defaults hold unless the error body supplies replacements. A retryAfterSeconds of
        // 1.5 fails TryGetInt32 and keeps 60.
        var retryAfterSeconds = 60;
        try
        {
            var body = await ReadBoundedAsync(response.Content, cancellationToken);
            // An empty or non-JSON body throws JsonException here and leaves the defaults in
            // place.
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                {
                    message = detail.GetString() ?? message;
                }

                if (document.RootElement.TryGetProperty("errorCode", out var errorCode) && errorCode.ValueKind == JsonValueKind.String)
                {
                    code = errorCode.GetString();
                }

                if (document.RootElement.TryGetProperty("retryAfterSeconds", out var retryAfter)
                    && retryAfter.ValueKind == JsonValueKind.Number
                    && retryAfter.TryGetInt32(out var seconds))
                {
                    retryAfterSeconds = seconds;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or ReferralApiException)
        {
            // Keep the generic message; an oversized body is classified by its status alone.
        }

        // The service error code takes precedence over the status. For example, a 400 with
        // referral_rate_limited becomes RateLimited, a 503 with no code becomes Unavailable, and a
        // 404 with no code becomes Http.
        var kind = code switch
        {
            "referral_rate_limited" => ReferralFailureKind.RateLimited,
            "referral_service_unavailable" => ReferralFailureKind.Unavailable,
            _ when response.StatusCode == HttpStatusCode.TooManyRequests => ReferralFailureKind.RateLimited,
            _ when response.StatusCode >= HttpStatusCode.InternalServerError => ReferralFailureKind.Unavailable,
            _ => ReferralFailureKind.Http
        };
        throw new ReferralApiException(kind, message, response.StatusCode, retryAfterSeconds);
    }

    private static async Task<ReferralCode> ReadCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await ReadBoundedAsync(response.Content, cancellationToken);
            var dto = JsonSerializer.Deserialize<ReferralCodeDto>(body, JsonOptions);
            // A JSON null body or a missing invitationUrls object yields no code. Missing strings
            // become empty strings, and the IsValid check below decides whether the result is
            // accepted.
            ReferralCode? code = dto?.InvitationUrls is null
                ? null
                : new ReferralCode(
                    dto.InvitationCode ?? string.Empty,
                    new ReferralInvitationUrls(dto.InvitationUrls.Zh ?? string.Empty, dto.InvitationUrls.En ?? string.Empty),
                    dto.RewardDays,
                    dto.RewardDaysByTier);
            if (code is null || !code.IsValid)
            {
                throw new ReferralApiException(ReferralFailureKind.InvalidResponse, "Referral code response did not match the expected contract.", response.StatusCode);
            }

            return code;
        }
        catch (ReferralApiException)
        {
            throw;
        }
        catch (JsonException exception)
        {
            throw new ReferralApiException(ReferralFailureKind.InvalidResponse, "Referral code response did not match the expected contract.", response.StatusCode, inner: exception);
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        // 64 * 1024 is 65536 bytes.
        const int maximumResponseBytes = 64 * 1024;
        var declaredLength = content.Headers.ContentLength;
        // Rejects early only when the server declares a length; a missing ContentLength is null,
        // the comparison is false, and the loop enforces the cap instead.
        if (declaredLength > maximumResponseBytes)
        {
            throw new ReferralApiException(ReferralFailureKind.InvalidResponse, "Referral response is too large.");
        }

        await using var source = await content.ReadAsStreamAsync(cancellationToken);
        using var target = new MemoryStream();
        var buffer = new byte[8192];
        // Each read asks for at most limit + 1 minus the bytes held, so at most one byte past the
        // cap is ever buffered. A 65536-byte body passes: the next read asks for 1 byte, gets 0
        // and returns. A 65537-byte body reaches length 65537, ends the loop and throws.
        while (target.Length <= maximumResponseBytes)
        {
            var read = await source.ReadAsync(
                buffer.AsMemory(0, Math.Min(buffer.Length, maximumResponseBytes + 1 - (int)target.Length)),
                cancellationToken);
            if (read == 0)
            {
                return target.ToArray();
            }

            target.Write(buffer, 0, read);
        }

        throw new ReferralApiException(ReferralFailureKind.InvalidResponse, "Referral response is too large.");
    }

    /// <summary>
    /// Web defaults with case-insensitive matching bind camelCase fields such as invitationCode and
    /// rewardDaysByTier to these properties.
    /// </summary>
    private sealed record ReferralCodeDto(string? InvitationCode, ReferralUrlsDto? InvitationUrls, int RewardDays, System.Collections.Generic.Dictionary<string, int> RewardDaysByTier);
    private sealed record ReferralUrlsDto(string? Zh, string? En);
}
