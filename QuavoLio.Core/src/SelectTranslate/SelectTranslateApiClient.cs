/*
 * Checks the selection, posts it as JSON with a bearer token, then reads the reply line by line
 * into server-sent events until one is terminal. SendAsync gets the token and sends again once,
 * with a forced token refresh, after a 401. RunPhaseAsync wraps each await with its phase limit
 * and turns timeouts and transport errors into LookupException. Failure builds that exception. A
 * stream that ends without a terminal event throws SelectTranslationStreamInterruptedException.
 */
using System.IO;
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

namespace QuavoLio.Core.SelectTranslate;

/// <summary>
/// Streams the translation of selected text from <c>v1/select-translation/stream</c>: the events of
/// <see cref="SelectTranslationSSEParser"/> up to and including the terminal one, each phase held to
/// its <see cref="SelectTranslationTimeouts"/> limit.
/// </summary>
public sealed class SelectTranslateApiClient : ISelectTranslateApiClient
{
    /// <summary>
    /// Web defaults give camelCase names, so the anonymous body goes out as selectedText,
    /// targetLang and so on; WhenWritingNull leaves out secondaryTargetLang when it was set to
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient httpClient;
    private readonly IAccessTokenProvider tokenProvider;
    private readonly LookupApiOptions options;
    private readonly SelectTranslationTimeouts timeouts;

    public SelectTranslateApiClient(
        HttpClient httpClient,
        IAccessTokenProvider tokenProvider,
        LookupApiOptions options,
        SelectTranslationTimeouts? timeouts = null)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.timeouts = timeouts ?? new SelectTranslationTimeouts();
        // Each of the four limits must be above zero; a zero or negative span throws
        // ArgumentOutOfRangeException under the name timeouts.
        foreach (var timeout in new[] { this.timeouts.Token, this.timeouts.Response, this.timeouts.FirstEvent, this.timeouts.StreamIdle })
        {
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero, nameof(timeouts));
        }
    }

    /// <summary>
    /// As an async iterator, nothing here runs, not even the argument checks, until the caller
    /// starts enumerating.
    /// </summary>
    public async IAsyncEnumerable<SelectTranslationStreamEvent> StreamAsync(
        string selectedText,
        string targetLanguage,
        string secondaryTargetLanguage,
        string englishPronunciation,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selectedText);
        // Null text throws ArgumentNullException, but blank or whitespace-only text fails as a
        // Protocol LookupException with code select_translation_invalid_request.
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            throw Failure(LookupFailureKind.Protocol, "select_translation_invalid_request", "Selected text must contain non-whitespace text.");
        }
        var body = new
        {
            selectedText,
            targetLang = targetLanguage,
            secondaryTargetLang = string.IsNullOrWhiteSpace(secondaryTargetLanguage) ? null : secondaryTargetLanguage,
            englishPronunciation = EnglishPronunciationPolicy.NormalizeAccent(englishPronunciation),
        };
        // The response and its stream stay open for the whole enumeration and are disposed when it
        // ends, including when the caller stops early.
        using var response = await SendAsync(body, cancellationToken).ConfigureAwait(false);
        await using var stream = await RunPhaseAsync(response.Content.ReadAsStreamAsync(cancellationToken), timeouts.Response, "response", cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var parser = new SelectTranslationSSEParser();
        var receivedAny = false;
        // The limit applies to each line read, not to the whole stream: FirstEvent until the
        // parser has produced an event, StreamIdle after that. A null line means the stream ended
        // and leaves the loop.
        while (await RunPhaseAsync(
                   reader.ReadLineAsync(cancellationToken).AsTask(),
                   receivedAny ? timeouts.StreamIdle : timeouts.FirstEvent,
                   receivedAny ? "stream_idle" : "first_event",
                   cancellationToken).ConfigureAwait(false) is { } line)
        {
            // Lines that complete no event give null and do not count as received, so the
            // FirstEvent limit keeps applying.
            if (parser.ConsumeLine(line) is not { } evt)
            {
                continue;
            }
            receivedAny = true;
            yield return evt;
            if (evt.IsTerminal)
            {
                yield break;
            }
        }
        // At end of stream the parser may still hold an unfinished event; it is yielded even when
        // not terminal, and the interrupted exception follows it.
        if (parser.Finish() is { } last)
        {
            yield return last;
            if (last.IsTerminal)
            {
                yield break;
            }
        }
        throw new SelectTranslationStreamInterruptedException();
    }

    /// <summary>Sends the request with the account's token, once more with a renewed token after a 401.</summary>
    private async Task<HttpResponseMessage> SendAsync(object body, CancellationToken cancellationToken)
    {
        // Attempt 0 asks for a token without forcing a refresh; attempt 1 forces one. A second 401
        // falls through to the error path, so the loop runs at most twice.
        for (var attempt = 0; ; attempt++)
        {
            string token;
            try
            {
                token = await RunPhaseAsync(tokenProvider.GetAccessTokenAsync(attempt > 0, cancellationToken).AsTask(), timeouts.Token, "token", cancellationToken).ConfigureAwait(false);
            }
            catch (AuthException error)
            {
                // Network, Timeout and ServerError keep their meaning; every other auth failure
                // kind becomes Unauthorized.
                var kind = error.Kind switch
                {
                    AuthFailureKind.Network => LookupFailureKind.Network,
                    AuthFailureKind.Timeout => LookupFailureKind.Timeout,
                    AuthFailureKind.ServerError => LookupFailureKind.Server,
                    _ => LookupFailureKind.Unauthorized
                };
                throw Failure(kind, "select_translation_auth", "Select translation authentication failed.", error);
            }
            // A blank token fails as Unauthorized before any request is sent.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw Failure(LookupFailureKind.Unauthorized, "unauthenticated", "An access token is required.");
            }
            // The request is built anew on each attempt, since HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var request = options.CreateRequest(HttpMethod.Post, "v1/select-translation/stream");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            request.Content = JsonContent.Create(body, options: JsonOptions);
            // ResponseHeadersRead returns once the headers arrive, so here the Response limit
            // covers only the headers and the body is read later as a stream.
            var response = await RunPhaseAsync(
                httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken),
                timeouts.Response, "response", cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // On success the caller owns the response and must dispose it.
                return response;
            }
            using (response)
            {
                // The using block disposes the 401 response before the loop sends again.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    continue;
                }
                var error = await RunPhaseAsync(response.Content.ReadAsStringAsync(cancellationToken), timeouts.Response, "response", cancellationToken).ConfigureAwait(false);
                // The error body read under the Response limit is handed to LookupFailureParser,
                // which builds the exception from the status and that text.
                throw LookupFailureParser.ParseHttpFailure(response.StatusCode, error, "select_translation_http", "Select translation request failed.");
            }
        }
    }

    /// <summary>
    /// WaitAsync stops waiting when the limit passes but leaves the task itself running.
    /// Cancellation through the token surfaces unchanged as OperationCanceledException, and other
    /// exceptions pass through. A timeout in the phase first_event, for example, becomes code
    /// select_translation_first_event_timeout.
    /// </summary>
    private static async Task<T> RunPhaseAsync<T>(Task<T> task, TimeSpan timeout, string phase, CancellationToken cancellationToken)
    {
        try
        {
            return await task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException error)
        {
            throw Failure(LookupFailureKind.Timeout, $"select_translation_{phase}_timeout", $"Select translation {phase} timed out.", error);
        }
        catch (Exception error) when (error is HttpRequestException or IOException)
        {
            throw Failure(LookupFailureKind.Network, "select_translation_network", "Select translation connection failed.", error);
        }
    }

    /// <summary>
    /// The last LookupFailure argument is true only for the Timeout, Network and Server kinds.
    /// </summary>
    private static LookupException Failure(LookupFailureKind kind, string code, string message, Exception? error = null) =>
        new(kind, message,
            failure: new LookupFailure(kind, code, message, kind is LookupFailureKind.Timeout or LookupFailureKind.Network or LookupFailureKind.Server),
            innerException: error);
}
