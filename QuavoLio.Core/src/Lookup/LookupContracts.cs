/*
 * Defines what the shell sends for a lookup and how the server's answers are read. SseParser turns
 * a response stream into named events, with a byte cap per event, and Create maps the event names
 * to SseEventKind. The LookupEvent records are the typed results. LookupFailureParser turns error
 * bodies, from HTTP responses and from SSE error events alike, into LookupFailure values and
 * LookupException.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace QuavoLio.Core.Lookup;

/// <summary>What the shell knows when a lookup is triggered.</summary>
public sealed record LookupTriggerContext(
    long LookupSessionId,
    int PointerX,
    int PointerY,
    string SourceLanguage,
    string TargetLanguage,
    string SelectedText,
    uint Dpi)
{
    /// <summary>
    /// These init-only extras have defaults, so the positional constructor need not list them;
    /// TranslateSentences defaults to true.
    /// </summary>
    public long Generation { get; init; }
    public string MonitorId { get; init; } = string.Empty;
    public Guid? CompatibilityGeneration { get; init; }
    public ShellSurfaceSnapshot ShellSurface { get; init; } = ShellSurfaceSnapshot.None;
    public bool TranslateSentences { get; init; } = true;
    public string? SecondaryTargetLanguage { get; init; }
    public string? EnglishPronunciation { get; init; }
}

public sealed record SseEvent(string Name, string Data, SseEventKind Kind);

/// <summary>Reads server-sent events: "event:" and "data:" lines, dispatched on a blank line.</summary>
public static class SseParser
{
    public static async IAsyncEnumerable<SseEvent> ParseAsync(
        Stream stream,
        int maxBytes,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The decoder throws on invalid UTF-8 bytes instead of replacing them.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
        var name = "message";
        var data = new StringBuilder();
        var hasData = false;
        var size = 0;
        // ReadLineAsync splits on CR, LF or CRLF and returns null at the end of the stream, which
        // ends the loop.
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            // A blank line dispatches the event if it had data, then resets the name, data and
            // size for the next event; an event with only an event: line is dropped.
            if (line.Length == 0)
            {
                if (hasData) yield return Create(name, data.ToString());
                name = "message";
                data.Clear();
                hasData = false;
                size = 0;
                continue;
            }
            // Lines that begin with a colon are comments and do not count toward the size.
            if (line.StartsWith(':')) continue;
            // Size adds up each line's UTF-8 bytes plus one for its line break, over every line of
            // the event, including event: and unknown fields; for example, "data: hi" adds 9.
            size += Encoding.UTF8.GetByteCount(line) + 1;
            if (size > maxBytes) throw new LookupProtocolException("A server-sent event is larger than allowed.");
            var colon = line.IndexOf(':');
            // A line with no colon is a field with an empty value, and only one space after the
            // colon is stripped, so "data:  x" yields " x".
            var field = colon < 0 ? line : line[..colon];
            var value = colon < 0 ? string.Empty : line[(colon + 1)..];
            if (value.StartsWith(' ')) value = value[1..];
            if (field == "event") name = value;
            else if (field == "data")
            {
                // Several data lines are joined with a line feed, so "data: a" followed by "data:
                // b" gives a, line feed, b.
                if (hasData) data.Append('\n');
                data.Append(value);
                hasData = true;
            }
        }
        // A final event without a closing blank line is still dispatched at the end of the stream.
        if (hasData) yield return Create(name, data.ToString());
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively; any other name, including the default
    /// "message", becomes Unknown.
    /// </summary>
    private static SseEvent Create(string name, string data) => new(name, data, name switch
    {
        "field.delta" => SseEventKind.FieldDelta,
        "language" => SseEventKind.Language,
        "completed" => SseEventKind.Completed,
        "error" => SseEventKind.Error,
        "done" => SseEventKind.Done,
        "paragraph.field.delta" => SseEventKind.ParagraphFieldDelta,
        "paragraph.language" => SseEventKind.ParagraphLanguage,
        "paragraph.completed" => SseEventKind.ParagraphCompleted,
        "paragraph.error" => SseEventKind.ParagraphError,
        _ => SseEventKind.Unknown
    });
}

public abstract record LookupEvent;

public sealed record LookupFieldDelta(string Field, string Delta, long Sequence = 0) : LookupEvent;

public sealed record LookupLanguage(string Name, string Code, long Sequence = 0) : LookupEvent;

public sealed record LookupCompleted(LookupResponse Response) : LookupEvent;

public sealed record LookupError(LookupFailure Failure) : LookupEvent;

public sealed record LookupStreamDone : LookupEvent;

/// <summary>
/// StatusCode and RetryAfterSeconds are optional; ParseHttpFailure sets the status but no retry
/// delay.
/// </summary>
public sealed class LookupException(
    LookupFailureKind kind,
    string message,
    HttpStatusCode? statusCode = null,
    int? retryAfterSeconds = null,
    LookupFailure? failure = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    public LookupFailureKind Kind { get; } = kind;
    public HttpStatusCode? StatusCode { get; } = statusCode;
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
    public LookupFailure? Failure { get; } = failure;
}

public sealed class LookupProtocolException(string message, Exception? innerException = null)
    : Exception(message, innerException);

public sealed class PronunciationException(LookupFailure failure)
    : Exception(failure.Message)
{
    public LookupFailure Failure { get; } = failure;
}

/// <summary>
/// Reads the API's error bodies: <c>{"code"|"errorCode", "message"|"detail", "retryable"?, "quota"?}</c>.
/// </summary>
public static class LookupFailureParser
{
    /// <summary>False, with the fallback as a Server failure, when the body is not an error object.</summary>
    public static bool TryParseFailure(string? body, string fallbackCode, string fallbackMessage, out LookupFailure failure)
    {
        // The fallback is assigned first, so the out value is usable even when the method returns
        // false.
        failure = new LookupFailure(LookupFailureKind.Server, fallbackCode, fallbackMessage, false);
        // A null, empty or whitespace body returns false without being parsed.
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            failure = Parse(body, fallbackCode, fallbackMessage);
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON, and the malformed quota members that Parse wraps as JsonException,
            // both end here and keep the fallback.
            return false;
        }
    }

    /// <summary>
    /// A translation stream's refused request: the body's failure, with its kind and retry taken from
    /// the status; a 429 that exhausted the translation quota keeps its quota.
    /// </summary>
    public static LookupException ParseHttpFailure(HttpStatusCode status, string body, string fallbackCode, string fallbackMessage)
    {
        TryParseFailure(body, fallbackCode, fallbackMessage, out var failure);
        // Only a 429 whose body code is translation_quota_exhausted counts as quota exhaustion;
        // the same code with any other status follows the status table.
        var quotaExhausted = status == HttpStatusCode.TooManyRequests && failure.Code == "translation_quota_exhausted";
        // The status overrides the body's kind: 401 gives Unauthorized, any other 429 gives
        // RateLimited, 500 or above gives Server, and anything else gives Protocol. For example, a
        // 400 whose code is rate_limited becomes Protocol.
        var kind = quotaExhausted
            ? LookupFailureKind.TranslationQuotaExhausted
            : status switch
            {
                HttpStatusCode.Unauthorized => LookupFailureKind.Unauthorized,
                HttpStatusCode.TooManyRequests => LookupFailureKind.RateLimited,
                _ when (int)status >= 500 => LookupFailureKind.Server,
                _ => LookupFailureKind.Protocol
            };
        // Retryable is recomputed from the final kind, discarding the body's flag, and a quota is
        // kept only for quota exhaustion.
        var normalized = failure with
        {
            Kind = kind,
            Retryable = kind is LookupFailureKind.RateLimited or LookupFailureKind.Server,
            Quota = quotaExhausted ? failure.Quota : null
        };
        return new LookupException(kind, normalized.Message, status, failure: normalized);
    }

    /// <summary>Parses an SSE error event; throws JsonException when it is not an error object.</summary>
    public static LookupFailure ParseStreamFailure(string data) => Parse(data, null, null);

    /// <summary>
    /// Wraps the errors of missing or mistyped quota members (KeyNotFoundException,
    /// InvalidOperationException, FormatException) as JsonException, so callers catch a single
    /// type.
    /// </summary>
    private static LookupFailure Parse(string json, string? fallbackCode, string? fallbackMessage)
    {
        try
        {
            return ParseDocument(json, fallbackCode, fallbackMessage);
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new JsonException("The error body is malformed.", exception);
        }
    }

    private static LookupFailure ParseDocument(string json, string? fallbackCode, string? fallbackMessage)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("An error body must be an object.");
        // code wins over errorCode, then the fallback; blank strings count as missing, and with no
        // fallback a body without either member throws.
        var code = Text(root, "code") ?? Text(root, "errorCode") ?? fallbackCode
            ?? throw new JsonException("An error event needs a code.");
        // The message falls back from message to detail to the fallback to the code itself, so it
        // is never null.
        var message = Text(root, "message") ?? Text(root, "detail") ?? fallbackMessage ?? code;
        var kind = code switch
        {
            "unauthorized" or "unauthenticated" or "lookup_unauthorized" => LookupFailureKind.Unauthorized,
            "rate_limited" or "lookup_rate_limited" => LookupFailureKind.RateLimited,
            "translation_quota_exhausted" => LookupFailureKind.TranslationQuotaExhausted,
            "ocr_failed" => LookupFailureKind.Ocr,
            "llm_failed" => LookupFailureKind.LanguageModel,
            "no_word" => LookupFailureKind.NoWord,
            "timeout" => LookupFailureKind.Timeout,
            _ => LookupFailureKind.Server
        };
        // A boolean retryable member wins; otherwise RateLimited, Ocr, LanguageModel and Timeout
        // default to retryable, and every other kind does not.
        var retryable = root.TryGetProperty("retryable", out var flag) && flag.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? flag.GetBoolean()
            : kind is LookupFailureKind.RateLimited or LookupFailureKind.Ocr or LookupFailureKind.LanguageModel or LookupFailureKind.Timeout;
        LookupQuotaSnapshot? quota = null;
        // A quota object must have all four members with the right types, or the whole parse
        // fails; a snapshot that fails IsValid is dropped instead.
        if (root.TryGetProperty("quota", out var value) && value.ValueKind == JsonValueKind.Object)
        {
            var snapshot = new LookupQuotaSnapshot(
                value.GetProperty("used").GetInt32(),
                value.GetProperty("limit").GetInt32(),
                value.GetProperty("remaining").GetInt32(),
                value.GetProperty("resetAt").GetDateTimeOffset());
            quota = snapshot.IsValid ? snapshot : null;
        }
        return new LookupFailure(kind, code, message, retryable) { Quota = quota };
    }

    /// <summary>
    /// Yields the string only when the member is a non-blank JSON string; numbers, nulls and blank
    /// strings give null.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
}
