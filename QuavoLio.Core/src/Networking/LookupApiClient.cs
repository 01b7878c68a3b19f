/*
 * Sends a screen capture and its language settings as a multipart POST to a lookup endpoint, then
 * turns the server-sent event stream that comes back into lookup events for the caller.
 * StreamLookupAsync validates the capture, fills in a missing secondary target language, opens one
 * network-health operation and brackets each await with authorization checks. It fetches a token,
 * sends the request and, on a 401 in the first attempt, tries once more with a forced token
 * refresh. The private helpers wrap the token fetch, the send, the stream open and each event
 * read, turning timeouts and connection errors into LookupException plus a health failure and
 * reporting cancellation through Interrupted. Non-success responses become a LookupException
 * carrying a parsed failure and any Retry-After value.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Lookup;

namespace QuavoLio.Core.Networking
{
    public sealed class LookupApiClient : ILookupApiClient
    {
        /// <summary>
        /// Limits used by Validate: each side of the capture may be 1 to 8192 pixels, and the PNG
        /// may be at most 20,971,520 bytes.
        /// </summary>
        private const int MaximumDimension = 8192;
        private const int MaximumPngBytes = 20 * 1024 * 1024;
        /// <summary>
        /// Web defaults give camelCase names, with case-insensitive matching switched on as well;
        /// these options are used only to deserialize the Completed event body.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        { PropertyNameCaseInsensitive = true };
        private readonly HttpClient httpClient;
        private readonly IAccessTokenProvider tokenProvider;
        private readonly LookupApiOptions options;
        /// <summary>
        /// Optional; when null, StreamLookupAsync uses NullProductNetworkHealth.Instance in its
        /// place.
        /// </summary>
        private readonly IProductNetworkHealth? productNetworkHealth;
        /// <summary>
        /// Consulted once per stream, and only when the request itself carries no secondary target
        /// language.
        /// </summary>
        private readonly Func<string?>? secondaryTargetLanguage;

        public LookupApiClient(
            HttpClient httpClient,
            IAccessTokenProvider tokenProvider,
            LookupApiOptions options,
            IProductNetworkHealth? productNetworkHealth = null,
            Func<string?>? secondaryTargetLanguage = null)
        {
            this.httpClient = httpClient;
            this.tokenProvider = tokenProvider;
            this.options = options;
            this.productNetworkHealth = productNetworkHealth;
            this.secondaryTargetLanguage = secondaryTargetLanguage;
        }

        /// <summary>
        /// As an async iterator, none of this body runs until the caller first calls MoveNextAsync,
        /// so validation and network errors surface during enumeration, not at the call.
        /// </summary>
        public async IAsyncEnumerable<LookupEvent> StreamLookupAsync(
            LookupRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            Validate(request);
            // The guard is captured before any work, and the authorization object built from it is
            // checked around every await that follows.
            var retireOnCaptureAuthorizationChange = TranslationQueryActivity
                .CaptureAuthorizationGuard();
            // The with-expressions build a modified copy of the request. A value already set on
            // the request wins. An empty string is not null, so it blocks the provider, and
            // CreateRequest then omits the field.
            request = request with
            {
                Context = request.Context with
                {
                    SecondaryTargetLanguage = request.Context.SecondaryTargetLanguage
                        ?? secondaryTargetLanguage?.Invoke()
                }
            };

            TranslationQueryActivity.MarkApiAttempted();
            var health = productNetworkHealth ?? NullProductNetworkHealth.Instance;
            var operation = health.Begin();
            var authorization = new TranslationRequestAuthorization(
                retireOnCaptureAuthorizationChange, health, operation);
            // At most two attempts. The second is reached only through the continue after a first
            // 401; every other path either yields to the end or throws.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                authorization.Check(cancellationToken);
                // The second attempt passes forceRefresh as true, so the retry after a 401 asks
                // the provider for a refreshed token.
                var token = await GetAccessTokenAsync(
                    health, operation, authorization, attempt > 0, cancellationToken);
                authorization.Check(cancellationToken);
                // A missing or blank token is reported as authentication required before any HTTP
                // request is made.
                if (string.IsNullOrWhiteSpace(token))
                {
                    health.Failed(operation, ProductNetworkFailure.AuthenticationRequired);
                    throw new LookupException(LookupFailureKind.Unauthorized,
                        "An access token is required.");
                }
                // A fresh message is built on each attempt, because HttpClient will not send the
                // same HttpRequestMessage twice; the using disposes it when the iteration ends,
                // including on continue.
                using var requestMessage = CreateRequest(request, token);
                HttpResponseMessage? response = null;
                try
                {
                    authorization.Check(cancellationToken);
                    response = await SendAsync(
                        requestMessage, health, operation, authorization, cancellationToken);
                    authorization.Check(cancellationToken);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // The first 401 only moves on to the retry; the finally block still
                        // disposes this response, and the health operation stays open.
                        if (attempt == 0)
                        {
                            authorization.Check(cancellationToken);
                            continue;
                        }
                        health.Failed(operation, ProductNetworkFailure.AuthenticationRequired);
                        throw new LookupException(LookupFailureKind.Unauthorized,
                            "Lookup authorization failed.",
                            response.StatusCode);
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        var failure = await CreateHttpFailureAsync(
                            response, cancellationToken);
                        // Only 5xx statuses count as offline. Other error statuses mark the
                        // operation as succeeded, and the failure is thrown in both cases.
                        if ((int)response.StatusCode >= 500)
                            health.Failed(operation, ProductNetworkFailure.Offline);
                        else
                            health.Succeeded(operation);
                        throw failure;
                    }

                    // Health is marked succeeded once good headers arrive, before any event is
                    // read; a later read timeout still calls Failed on the same operation.
                    health.Succeeded(operation);
                    await using var stream = await ReadStreamAsync(
                        response.Content, authorization, cancellationToken);
                    await using var events = SseParser.ParseAsync(
                        stream, 256 * 1024, cancellationToken).GetAsyncEnumerator(
                        cancellationToken);
                    var firstEvent = true;
                    // Each wait is timed on its own: the first uses TimeToFirstEventTimeout and
                    // every later one uses IdleTimeout, so a long stream with steady events never
                    // times out.
                    while (await MoveNextAsync(
                        events,
                        firstEvent
                            ? options.TimeToFirstEventTimeout
                            : options.IdleTimeout,
                        health,
                        operation,
                        authorization,
                        cancellationToken))
                    {
                        firstEvent = false;
                        var mapped = MapEvent(events.Current);
                        // Events that map to null, meaning unknown kinds, are skipped without
                        // being yielded.
                        if (mapped is null) continue;
                        yield return mapped;
                    }
                    // Once the event stream ends, enumeration stops here instead of going around
                    // the attempt loop again.
                    yield break;
                }
                finally
                {
                    // The finally also runs when the consumer stops enumerating early, so the
                    // response is disposed on every exit.
                    response?.Dispose();
                }
            }
        }

        private async Task<string?> GetAccessTokenAsync(
            IProductNetworkHealth health, ProductNetworkOperation operation,
            TranslationRequestAuthorization authorization, bool forceRefresh,
            CancellationToken cancellationToken)
        {
            try
            {
                return await tokenProvider.GetAccessTokenAsync(forceRefresh, cancellationToken);
            }
            catch (TranslationAuthorizationChangedException)
            {
                // Authorization-change exceptions propagate as they are, with no health or
                // interruption reporting.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as an interruption rather than as a network failure,
                // then rethrown.
                authorization.Interrupted();
                throw;
            }
            catch (AuthException exception)
            {
                authorization.CheckRetirement();
                // Network, Timeout and ServiceUnavailable auth failures count as offline and any
                // other kind as authentication required; the original AuthException is rethrown
                // unwrapped.
                health.Failed(operation, exception.Kind is AuthFailureKind.Network
                    or AuthFailureKind.Timeout or AuthFailureKind.ServiceUnavailable
                    ? ProductNetworkFailure.Offline
                    : ProductNetworkFailure.AuthenticationRequired);
                throw;
            }
        }

        private async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, IProductNetworkHealth health,
            ProductNetworkOperation operation, TranslationRequestAuthorization authorization,
            CancellationToken cancellationToken)
        {
            try
            {
                authorization.Check(cancellationToken);
                // ResponseHeadersRead completes once the headers arrive, so the body can be
                // streamed. WaitAsync bounds that wait by ResponseHeadersTimeout and throws
                // TimeoutException when it runs out.
                return await httpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .WaitAsync(options.ResponseHeadersTimeout, cancellationToken);
            }
            catch (TimeoutException exception)
            {
                // Authorization is checked first, then the timeout is reported as offline and
                // rethrown as a Timeout LookupException that keeps the original as its inner
                // exception.
                authorization.CheckRetirement();
                health.Failed(operation, ProductNetworkFailure.Offline);
                throw new LookupException(LookupFailureKind.Timeout,
                    "Lookup response headers timed out.", innerException: exception);
            }
            catch (HttpRequestException exception)
            {
                // Connection-level HttpRequestException is handled the same way but becomes a
                // Network LookupException.
                authorization.CheckRetirement();
                health.Failed(operation, ProductNetworkFailure.Offline);
                throw new LookupException(LookupFailureKind.Network,
                    "Lookup connection failed.", innerException: exception);
            }
            catch (TranslationAuthorizationChangedException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                authorization.Interrupted();
                throw;
            }
        }

        private static async Task<Stream> ReadStreamAsync(
            HttpContent content, TranslationRequestAuthorization authorization,
            CancellationToken cancellationToken)
        {
            // Only cancellation gets special handling here; any other failure while opening the
            // body propagates unchanged.
            try { return await content.ReadAsStreamAsync(cancellationToken); }
            catch (TranslationAuthorizationChangedException) { throw; }
            catch (OperationCanceledException)
            {
                authorization.Interrupted();
                throw;
            }
        }

        private static async Task<bool> MoveNextAsync(
            IAsyncEnumerator<SseEvent> events, TimeSpan timeout,
            IProductNetworkHealth health, ProductNetworkOperation operation,
            TranslationRequestAuthorization authorization,
            CancellationToken cancellationToken)
        {
            try
            {
                // AsTask is needed because WaitAsync is defined on Task, and the timeout applies
                // to this single event read only.
                return await events.MoveNextAsync().AsTask()
                    .WaitAsync(timeout, cancellationToken);
            }
            catch (TimeoutException exception)
            {
                authorization.CheckRetirement();
                health.Failed(operation, ProductNetworkFailure.Offline);
                throw new LookupException(LookupFailureKind.Timeout,
                    "Lookup event stream timed out.", innerException: exception);
            }
            catch (TranslationAuthorizationChangedException) { throw; }
            catch (OperationCanceledException)
            {
                authorization.Interrupted();
                throw;
            }
        }

        private HttpRequestMessage CreateRequest(LookupRequest request, string token)
        {
            // The relative path is resolved against BaseUri by standard URI rules, so a base
            // ending in /api/ keeps that segment while one ending in /api loses it.
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(options.BaseUri, "v1/lookup/stream"))
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", token),
                    Accept = { new MediaTypeWithQualityHeaderValue("text/event-stream") }
                }
            };
            var content = new MultipartFormDataContent();
            var image = new ReadOnlyMemoryContent(request.Capture.PngBytes);
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The PNG bytes go in a part named image with the file name capture.png and an
            // image/png content type.
            content.Add(image, "image", "capture.png");
            // Invariant culture keeps the hotspot coordinates in plain ASCII digits whatever the
            // user's locale.
            content.Add(new StringContent(request.Capture.HotspotX.ToString(CultureInfo.InvariantCulture)), "hotspotX");
            content.Add(new StringContent(request.Capture.HotspotY.ToString(CultureInfo.InvariantCulture)), "hotspotY");
            content.Add(new StringContent(request.Context.SourceLanguage), "sourceLang");
            content.Add(new StringContent(request.Context.TargetLanguage), "targetLang");
            // Optional fields are left out entirely when null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(request.Context.EnglishPronunciation))
                content.Add(new StringContent(request.Context.EnglishPronunciation), "englishPronunciation");
            if (!string.IsNullOrWhiteSpace(request.Context.SecondaryTargetLanguage))
                content.Add(new StringContent(
                    request.Context.SecondaryTargetLanguage), "secondaryTargetLang");
            // The flag is always sent, as the literal true or false.
            content.Add(new StringContent(
                request.Context.TranslateSentences ? "true" : "false"), "translateSentence");
            httpRequest.Content = content;
            return httpRequest;
        }

        /// <summary>
        /// Returns null for unrecognized kinds, which the stream loop skips. Only JsonException,
        /// including a null completion body and errors raised by the parse helpers, is turned into
        /// LookupProtocolException.
        /// </summary>
        private static LookupEvent? MapEvent(SseEvent value)
        {
            try
            {
                return value.Kind switch
                {
                    SseEventKind.FieldDelta => ParseFieldDelta(value.Data),
                    SseEventKind.Language => ParseLanguage(value.Data),
                    SseEventKind.Completed => new LookupCompleted(
                        JsonSerializer.Deserialize<LookupResponse>(value.Data, JsonOptions)
                        ?? throw new JsonException("Missing lookup completion body.")),
                    SseEventKind.Error => new LookupError(LookupFailureParser.ParseStreamFailure(value.Data)),
                    SseEventKind.Done => new LookupStreamDone(),
                    _ => null
                };
            }
            catch (JsonException exception)
            {
                throw new LookupProtocolException(
                    "Lookup event did not match the expected contract.", exception);
            }
        }

        /// <summary>
        /// seq is optional and defaults to 0; when present it must be a JSON integer that fits in
        /// Int64, so 3 passes while 3.5 or "3" throws.
        /// </summary>
        private static LookupLanguage ParseLanguage(string data)
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            long sequence = 0;
            if (root.TryGetProperty("seq", out var sequenceElement))
            {
                if (sequenceElement.ValueKind != JsonValueKind.Number
                    || !sequenceElement.TryGetInt64(out sequence))
                {
                    throw new JsonException("Lookup language sequence must be an integer.");
                }
            }
            return new LookupLanguage(GetRequiredString(root, "name"),
                GetRequiredString(root, "code"), sequence);
        }

        /// <summary>
        /// Throws when the property is missing or is not a JSON string, so the null-forgiving
        /// GetString is only reached for real strings.
        /// </summary>
        private static string GetRequiredString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var value)
                || value.ValueKind != JsonValueKind.String)
            {
                throw new JsonException($"Lookup event property '{propertyName}' must be a string.");
            }
            return value.GetString()!;
        }

        /// <summary>
        /// Looser than ParseLanguage: a JSON null field or delta becomes an empty string, and a
        /// missing seq becomes 0.
        /// </summary>
        private static LookupFieldDelta ParseFieldDelta(string data)
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            return new LookupFieldDelta(
                root.GetProperty("field").GetString() ?? string.Empty,
                root.GetProperty("delta").GetString() ?? string.Empty,
                root.TryGetProperty("seq", out var sequence) ? sequence.GetInt64() : 0);
        }

        private static async Task<LookupException> CreateHttpFailureAsync(
            HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var statusCode = response.StatusCode;
            var retryAfterSeconds = GetRetryAfterSeconds(response);
            // The default failure depends on status. 429 is rate limited and retryable. 401 is not
            // retryable. Anything else is a server failure that is retryable only from 500 up, so
            // 404 gives "Lookup failed with HTTP 404." and is not retryable, while 503 is.
            var fallback = statusCode switch
            {
                HttpStatusCode.TooManyRequests => new LookupFailure(
                    LookupFailureKind.RateLimited, "lookup_rate_limited",
                    "Lookup was rate limited.", Retryable: true)
                { RetryAfterSeconds = retryAfterSeconds },
                HttpStatusCode.Unauthorized => new LookupFailure(
                    LookupFailureKind.Unauthorized, "lookup_unauthorized",
                    "Lookup authorization failed.", Retryable: false),
                _ => new LookupFailure(
                    LookupFailureKind.Server, "lookup_http_error",
                    $"Lookup failed with HTTP {(int)statusCode}.",
                    Retryable: (int)statusCode >= 500)
            };
            // The body is parsed with the fallback code and message as defaults. When it parses,
            // its failure replaces the fallback, but RetryAfterSeconds is always taken from the
            // response header.
            if (LookupFailureParser.TryParseFailure(
                await response.Content.ReadAsStringAsync(cancellationToken), fallback.Code,
                fallback.Message, out var failure))
                fallback = failure with { RetryAfterSeconds = retryAfterSeconds };
            // Only 401 passes a null retry-after to the exception; the other two arms build the
            // same exception.
            return statusCode switch
            {
                HttpStatusCode.Unauthorized => new LookupException(
                    fallback.Kind, fallback.Message,
                    statusCode, null, fallback),
                HttpStatusCode.TooManyRequests => new LookupException(
                    fallback.Kind, fallback.Message,
                    statusCode, retryAfterSeconds, fallback),
                _ => new LookupException(
                    fallback.Kind, fallback.Message,
                    statusCode, retryAfterSeconds, fallback)
            };
        }

        /// <summary>
        /// Delta seconds are rounded up, so 1.2 s gives 2. A date is measured against the current
        /// UTC time and clamped at zero, so a date already past gives 0; with no header the result
        /// is null.
        /// </summary>
        private static int? GetRetryAfterSeconds(HttpResponseMessage response)
        {
            if (response.Headers.RetryAfter?.Delta is { } delta)
                return Math.Max(0, (int)Math.Ceiling(delta.TotalSeconds));
            if (response.Headers.RetryAfter?.Date is { } date)
                return Math.Max(0, (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds));
            return null;
        }

        private static void Validate(LookupRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            var capture = request.Capture;
            // The hotspot must lie inside the image: for a width of 100, HotspotX may be 0 to 99.
            // A zero-size capture is rejected as well.
            if (capture.Width <= 0 || capture.Height <= 0
                || capture.Width > MaximumDimension || capture.Height > MaximumDimension
                || capture.PngBytes.Length > MaximumPngBytes
                || capture.HotspotX < 0 || capture.HotspotX >= capture.Width
                || capture.HotspotY < 0 || capture.HotspotY >= capture.Height)
            {
                // Out-of-bounds captures are reported as a Protocol failure before any token fetch
                // or network call.
                throw new LookupException(LookupFailureKind.Protocol,
                    "Capture does not satisfy the lookup request bounds.");
            }
        }
    }
}
