/*
 * Streams an input translation from an HTTP endpoint as server-sent events and yields the parsed
 * events to the caller. Each request gets a bearer token, is sent, and is retried once with a
 * forced token refresh if the first response is 401. Each of the token, send and error-body phases
 * runs under its own timeout through RunPhaseAsync. The event stream is watched by a first-event
 * deadline and then by an idle deadline. Every outcome is reported to the shared network-health
 * operation, and the authorization guard is checked between steps so that a change in
 * authorization stops the work.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Settings;

namespace QuavoLio.Core.InputTranslate;

public sealed class InputTranslateApiClient : IInputTranslateApiClient
{
    /// <summary>
    /// Web defaults give camelCase names, and null members such as an unsupported secondary
    /// language are left out of the request body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Upper bound for a buffered error body; ReadErrorAsync accepts exactly this many bytes and
    /// rejects one more.
    /// </summary>
    private const int MaximumErrorBytes = 65_536;
    private readonly HttpClient httpClient;
    private readonly IAccessTokenProvider tokenProvider;
    private readonly LookupApiOptions options;
    private readonly IProductNetworkHealth health;
    private readonly InputTranslationTimeouts timeouts;

    public InputTranslateApiClient(
        HttpClient httpClient,
        IAccessTokenProvider tokenProvider,
        LookupApiOptions options,
        IProductNetworkHealth? productNetworkHealth = null,
        InputTranslationTimeouts? timeouts = null)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        // With no health sink supplied, the shared null instance is used so later
        // Begin/Failed/Succeeded calls need no null checks.
        health = productNetworkHealth ?? NullProductNetworkHealth.Instance;
        this.timeouts = timeouts ?? new InputTranslationTimeouts();
        // All four timeouts must be strictly positive; a zero or negative value throws here rather
        // than making a later WaitAsync time out at once or reject its argument.
        foreach (var timeout in new[] { this.timeouts.Token, this.timeouts.Response, this.timeouts.FirstEvent, this.timeouts.StreamIdle })
        {
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero, nameof(timeouts));
        }
    }

    public IAsyncEnumerable<InputTranslationStreamEvent> StreamAsync(
        string inputText,
        string targetLanguage,
        string? secondaryTargetLanguage,
        string englishPronunciation,
        CancellationToken cancellationToken)
    {
        // Packs the loose arguments into a request record and defers to the record overload, so
        // validation and retries live in one place.
        return StreamAsync(new InputTranslationRequest(
            inputText,
            targetLanguage,
            secondaryTargetLanguage,
            englishPronunciation), cancellationToken);
    }

    public async IAsyncEnumerable<InputTranslationStreamEvent> StreamAsync(
        InputTranslationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.InputText);
        // The length limit is checked before the whitespace check, so an oversized all-whitespace
        // input reports payload_too_large rather than invalid_request.
        if (!InputTranslationLimits.IsWithinLimits(request.InputText))
        {
            throw Failure(
                LookupFailureKind.Protocol,
                "input_translation_payload_too_large",
                "Input text must not exceed 5,000 characters.");
        }
        if (string.IsNullOrWhiteSpace(request.InputText))
        {
            throw Failure(
                LookupFailureKind.Protocol,
                "input_translation_invalid_request",
                "Input text must contain non-whitespace text.");
        }
        // The guard is captured once and a single health operation is opened, and both attempts
        // share them, so a retry does not open a second operation.
        var shouldAuthorize = TranslationQueryActivity.CaptureAuthorizationGuard();
        TranslationQueryActivity.MarkApiAttempted();
        var operation = health.Begin();
        var authorization = new TranslationRequestAuthorization(shouldAuthorize, health, operation);
        // At most two attempts. The second forces a token refresh and runs only after a 401 on the
        // first; a 401 on the second attempt goes down the error path and throws.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            authorization.Check(cancellationToken);
            string token;
            {
                token = await GetTokenAsync(attempt > 0, operation, authorization, cancellationToken).ConfigureAwait(false);
                authorization.Check(cancellationToken);
                using var message = CreateRequest(request, token);
                authorization.Check(cancellationToken);
                using HttpResponseMessage response = await SendAsync(message, operation, authorization, cancellationToken).ConfigureAwait(false);
                authorization.Check(cancellationToken);
                // Leaving the block through continue disposes this response and request before the
                // refreshed token is fetched.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    authorization.Check(cancellationToken);
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read under the response timeout and capped in size, so a
                    // slow or huge error reply cannot stall or flood the client.
                    var body = await RunPhaseAsync(
                        ct => ReadErrorAsync(response.Content, ct),
                        timeouts.Response, "response", operation,
                        authorization, cancellationToken)
                        .ConfigureAwait(false);
                    authorization.Check(cancellationToken);
                    var failure = LookupFailureParser.ParseHttpFailure(
                        response.StatusCode, body, "input_translation_http", "Input translation request failed.");
                    // Health classification: an unauthorized failure means sign-in is needed, a
                    // 5xx status counts as offline, and any other status such as 400 or 404 still
                    // proves the service was reachable, so it counts as success.
                    if (failure.Kind == LookupFailureKind.Unauthorized)
                    {
                        health.Failed(operation,
                            ProductNetworkFailure.AuthenticationRequired);
                    }
                    else if ((int)response.StatusCode >= 500)
                    {
                        health.Failed(operation,
                            ProductNetworkFailure.Offline);
                    }
                    else
                    {
                        health.Succeeded(operation);
                    }
                    throw failure;
                }
                // Success is reported once headers arrive; later stream failures report Failed
                // against the same operation.
                health.Succeeded(operation);
                // This linked source lets the finally block and the timeout handler cancel the SSE
                // reader without cancelling the caller's token.
                using var streamTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                await using var stream = await response.Content.ReadAsStreamAsync(streamTimeout.Token).ConfigureAwait(false);
                var events = SseParser.ParseAsync(
                    stream,
                    256 * 1024,
                    streamTimeout.Token).GetAsyncEnumerator(streamTimeout.Token);
                // Kept outside the loop so finally can tell whether a MoveNextAsync is still
                // running when the iterator is abandoned.
                Task<bool>? pendingMove = null;
                var validator = new InputTranslationStreamValidator();
                var receivedAny = false;
                var idleStart = Stopwatch.GetTimestamp();
                // The first wait uses the FirstEvent limit; after the first parsed event the limit
                // becomes StreamIdle.
                var idleLimit = timeouts.FirstEvent;
                try
                {
                    while (true)
                    {
                        pendingMove = events.MoveNextAsync().AsTask();
                        // The deadline is measured from the last parsed event. For example, with a
                        // 10-second limit and 4 seconds already gone, the wait is 6 seconds. A
                        // spent deadline is clamped to one tick so the wait stays positive and
                        // times out at once.
                        var remaining = idleLimit - Stopwatch.GetElapsedTime(idleStart);
                        bool hasNext;
                        try
                        {
                            // The wait observes the caller's token but not streamTimeout, so a
                            // timeout here arrives as TimeoutException and not as cancellation.
                            hasNext = await pendingMove
                                .WaitAsync(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromTicks(1), cancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (TimeoutException error)
                        {
                            authorization.CheckRetirement();
                            streamTimeout.Cancel();
                            stream.Dispose();
                            health.Failed(operation,
                                ProductNetworkFailure.Offline);
                            // The phase name picks the error code:
                            // input_translation_first_event_timeout if nothing has been parsed
                            // yet, otherwise input_translation_stream_idle_timeout.
                            throw TimeoutFailure(receivedAny ? "stream_idle" : "first_event", error);
                        }
                        catch (Exception error) when (error is HttpRequestException or IOException)
                        {
                            authorization.CheckRetirement();
                            health.Failed(operation,
                                ProductNetworkFailure.Offline);
                            throw Failure(LookupFailureKind.Network, "input_translation_network",
                                "Input translation connection was interrupted.", error);
                        }
                        catch (Exception error) when (error is LookupProtocolException or DecoderFallbackException)
                        {
                            // Malformed framing or undecodable text is a protocol error and leaves
                            // the health operation untouched, since the network itself worked.
                            throw new InputTranslationProtocolException("Input stream framing is invalid.", error);
                        }
                        catch (TranslationAuthorizationChangedException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                            when (cancellationToken.IsCancellationRequested)
                        {
                            authorization.CheckRetirement();
                            streamTimeout.Cancel();
                            stream.Dispose();
                            authorization.Interrupted();
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            authorization.CheckRetirement();
                            throw;
                        }
                        authorization.Check(cancellationToken);
                        if (!hasNext)
                        {
                            break;
                        }
                        // Frames that parse to null are skipped without resetting the idle clock,
                        // so they do not extend either deadline.
                        var evt = InputTranslationSseParser.Parse(events.Current);
                        if (evt is null)
                        {
                            continue;
                        }
                        // Every event, terminal ones included, goes through the validator, which
                        // enforces ordering across the stream.
                        validator.Consume(evt);
                        receivedAny = true;
                        idleStart = Stopwatch.GetTimestamp();
                        idleLimit = timeouts.StreamIdle;
                        // Terminal events are held back here; the caller receives exactly one
                        // terminal event, the validator's, after the stream ends.
                        if (evt.IsTerminal)
                        {
                            continue;
                        }
                        yield return evt;
                    }
                    // Finish runs only when the server closes the stream normally, and it decides
                    // whether the events seen form a complete translation before TerminalEvent is
                    // yielded.
                    validator.Finish();
                    yield return validator.TerminalEvent;
                }
                finally
                {
                    // Runs on normal end, on exceptions and when the consumer stops enumerating
                    // early.
                    streamTimeout.Cancel();
                    // The enumerator must not be disposed while a MoveNextAsync is still running,
                    // so an unfinished read is handed to a detached task that waits for it and
                    // then disposes.
                    if (pendingMove is not null && !pendingMove.IsCompleted)
                    {
                        _ = DisposeAfterReadAsync(pendingMove, events);
                    }
                    else
                    {
                        await events.DisposeAsync().ConfigureAwait(false);
                    }
                }
                // A fully streamed response ends the retry loop; only the 401 path above reaches a
                // second attempt.
                break;
            }
        }
    }

    private HttpRequestMessage CreateRequest(InputTranslationRequest request, string token)
    {
        // Language codes are trimmed before lookup, so " ja " matches "ja" if that code is
        // supported.
        var target = request.TargetLang?.Trim();
        var secondary = request.SecondaryTargetLang?.Trim();
        // The with expression builds a normalized copy, leaving the caller's record unchanged. An
        // unsupported or missing target falls back to "zh-Hans", while an unsupported secondary
        // becomes null and is omitted from the JSON.
        var normalized = request with
        {
            TargetLang = SupportedLanguages.Target.Any(item => item.Code == target) ? target : "zh-Hans",
            SecondaryTargetLang = SupportedLanguages.Target.Any(item => item.Code == secondary) ? secondary : null,
            EnglishPronunciation = EnglishPronunciationPolicy.NormalizeAccent(
                request.EnglishPronunciation),
        };
        // Asking for text/event-stream matches what SseParser reads from the response body.
        var message = options.CreateRequest(HttpMethod.Post, "v1/input-translation/stream");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        message.Content = JsonContent.Create(normalized, options: JsonOptions);
        return message;
    }

    /// <summary>
    /// Fetches a token under the token-phase timeout and maps auth-layer failures to lookup
    /// failures. forceRefresh is true only on the retry that follows a 401.
    /// </summary>
    private async Task<string> GetTokenAsync(
        bool forceRefresh,
        ProductNetworkOperation operation,
        TranslationRequestAuthorization authorization,
        CancellationToken cancellationToken)
    {
        try
        {
            var token = await RunPhaseAsync(
                ct => tokenProvider.GetAccessTokenAsync(forceRefresh, ct).AsTask(),
                timeouts.Token, "token", operation, authorization, cancellationToken)
                .ConfigureAwait(false);
            authorization.Check(cancellationToken);
            // A blank token is treated as signed out. The LookupException thrown here is not an
            // AuthException, so the catch below does not remap it.
            if (string.IsNullOrWhiteSpace(token))
            {
                health.Failed(operation,
                    ProductNetworkFailure.AuthenticationRequired);
                throw Failure(LookupFailureKind.Unauthorized, "unauthenticated", "An access token is required.");
            }
            return token;
        }
        catch (AuthException error)
        {
            authorization.CheckRetirement();
            // Network, Timeout and ServerError keep their meaning. Every other auth kind becomes
            // Unauthorized, which is reported as AuthenticationRequired rather than Offline.
            var kind = error.Kind switch
            {
                AuthFailureKind.Network => LookupFailureKind.Network,
                AuthFailureKind.Timeout => LookupFailureKind.Timeout,
                AuthFailureKind.ServerError => LookupFailureKind.Server,
                _ => LookupFailureKind.Unauthorized
            };
            health.Failed(operation,
                kind == LookupFailureKind.Unauthorized
                    ? ProductNetworkFailure.AuthenticationRequired
                    : ProductNetworkFailure.Offline);
            throw Failure(kind, "input_translation_auth", "Input translation authentication failed.", error);
        }
    }

    /// <summary>
    /// Sends with ResponseHeadersRead so the event body is not buffered, and turns transport
    /// failures into network failures marked offline.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage message,
        ProductNetworkOperation operation,
        TranslationRequestAuthorization authorization,
        CancellationToken cancellationToken)
    {
        try
        {
            return await RunPhaseAsync(
                ct =>
                {
                    // The guard is checked again inside the phase, right before the request goes
                    // out.
                    authorization.Check(ct);
                    return httpClient.SendAsync(
                        message,
                        HttpCompletionOption.ResponseHeadersRead,
                        ct);
                },
                timeouts.Response, "response", operation, authorization,
                cancellationToken, response => response.Dispose()).ConfigureAwait(false);
        }
        catch (HttpRequestException error)
        {
            authorization.CheckRetirement();
            health.Failed(operation,
                ProductNetworkFailure.Offline);
            throw Failure(LookupFailureKind.Network, "input_translation_network",
                "Input translation connection failed.", error);
        }
    }

    /// <summary>
    /// Runs one phase under both a timeout and the caller's token. The phase gets a linked token
    /// that is cancelled when the wait is abandoned.
    /// </summary>
    private async Task<T> RunPhaseAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        TimeSpan timeout,
        string phase,
        ProductNetworkOperation healthOperation,
        TranslationRequestAuthorization authorization,
        CancellationToken cancellationToken,
        Action<T>? disposeLateResult = null)
    {
        using var phaseCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task<T>? task = null;
        try
        {
            task = operation(phaseCancellation.Token);
            // The wait watches the caller's token, not the phase token, so a timeout surfaces as
            // TimeoutException and caller cancellation as OperationCanceledException.
            return await task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException error)
        {
            phaseCancellation.Cancel();
            if (task is not null)
            {
                _ = ObserveLateResultAsync(task, disposeLateResult);
            }
            authorization.CheckRetirement();
            health.Failed(healthOperation,
                ProductNetworkFailure.Offline);
            throw TimeoutFailure(phase, error);
        }
        catch (TranslationAuthorizationChangedException)
        {
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            phaseCancellation.Cancel();
            if (task is not null)
            {
                _ = ObserveLateResultAsync(task, disposeLateResult);
            }
            authorization.CheckRetirement();
            authorization.Interrupted();
            throw;
        }
        catch (OperationCanceledException error)
        {
            authorization.CheckRetirement();
            health.Failed(healthOperation,
                ProductNetworkFailure.Offline);
            throw TimeoutFailure(phase, error);
        }
    }

    /// <summary>
    /// Awaits an abandoned task and passes a late success to the disposer; failures are swallowed
    /// as the comment below explains.
    /// </summary>
    private static async Task ObserveLateResultAsync<T>(Task<T> task, Action<T>? dispose)
    {
        try
        {
            var result = await task.ConfigureAwait(false);
            dispose?.Invoke(result);
        }
        catch
        {
            // The caller deliberately stopped waiting. Observe the detached task
            // so a late transport failure cannot escape as an unobserved task.
        }
    }

    /// <summary>
    /// Waits for an in-flight read, then disposes the enumerator. Both steps swallow errors because
    /// no caller is left to receive them.
    /// </summary>
    private static async Task DisposeAfterReadAsync(
        Task<bool> read,
        IAsyncEnumerator<SseEvent> events)
    {
        try { await read.ConfigureAwait(false); }
        catch { }
        try { await events.DisposeAsync().ConfigureAwait(false); }
        catch { }
    }

    private static async Task<string> ReadErrorAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // Reads in 4096-byte blocks. Sixteen full blocks total exactly 65,536 bytes and are
        // accepted, while a single further byte throws.
        var block = new byte[4096];
        while (true)
        {
            var read = await source.ReadAsync(block, cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }
            if (buffer.Length + read > MaximumErrorBytes)
            {
                throw new InputTranslationProtocolException("Input translation error response is too large.");
            }
            buffer.Write(block, 0, read);
        }
        // GetBuffer avoids a copy, but its array can be larger than the data, so only Length bytes
        // are decoded.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private static LookupException TimeoutFailure(string phase, Exception error) =>
        Failure(LookupFailureKind.Timeout, $"input_translation_{phase}_timeout", $"Input translation {phase} timed out.", error);

    /// <summary>
    /// Builds a LookupException whose LookupFailure repeats the kind, code and message. The boolean
    /// passed to LookupFailure is true only for the Timeout, Network and Server kinds.
    /// </summary>
    private static LookupException Failure(
        LookupFailureKind kind,
        string code,
        string message,
        Exception? error = null) =>
        new(kind,
            message,
            failure: new LookupFailure(
                kind,
                code,
                message,
                kind is LookupFailureKind.Timeout or LookupFailureKind.Network or LookupFailureKind.Server),
            innerException: error);
}
