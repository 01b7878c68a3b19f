/*
 * Turns an internal lookup snapshot into the state handed to the presentation layer. Map is the
 * only entry point: it checks the generation, then fills each display field from the typed entry,
 * falling back to the loose field dictionary and then to other state. Every field passes through
 * Bounded on its own, and ValidateTotal then caps their combined UTF-8 size. Status, failure and
 * pronunciation values are translated by the private switch mappers. Capture geometry gets
 * defaults when the trigger context is missing.
 */
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Core.Lookup;

public static class LookupPresentationMapper
{
    public static LookupPresentationState Map(LookupState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Only positive generations are accepted, so LookupState.Idle (generation 0) throws here.
        // An Idle status with a positive generation would instead throw in MapStatus, which has no
        // Idle arm.
        if (state.Generation <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(state));
        }

        // For every status other than Success or NoWord, entry and fields are null. The fallbacks
        // below then show only the selected unit text and the detected language name.
        var entry = state.Status is LookupStatus.Success or LookupStatus.NoWord ? state.Response?.Entry : null;
        var fields = state.Status is LookupStatus.Success or LookupStatus.NoWord ? state.Fields : null;
        // With no context, sentences are shown. When TranslateSentences is false, both sentence
        // fields become null whatever the entry holds.
        var translateSentences = state.Context?.TranslateSentences ?? true;
        var lookupLanguageCode = LookupLanguageCode(state, entry);
        // Each display field takes the trimmed entry value first, then the dictionary under the
        // dotted key, then the plain key. Example: entry headword "  " with fields {"headword": "
        // run "} yields "run".
        var presentationFields = new LookupPresentationFields(
                Bounded(NonBlank(entry?.Headword) ?? Field(fields, "entry.headword", "headword") ?? NonBlank(state.Response?.SelectedUnit?.Text)),
                Bounded(NonBlank(entry?.Phonetic) ?? Field(fields, "entry.phonetic", "phonetic")),
                Bounded(NonBlank(entry?.PartOfSpeech) ?? Field(fields, "entry.partOfSpeech", "partOfSpeech")),
                Bounded(NonBlank(entry?.Meaning) ?? Field(fields, "entry.meaning", "meaning")),
                translateSentences ? Bounded(NonBlank(entry?.Sentence) ?? Field(fields, "entry.sentence", "sourceSentence")) : null,
                translateSentences ? Bounded(NonBlank(entry?.SentenceTranslation) ?? Field(fields, "entry.sentenceTranslation", "sentenceTranslation")) : null,
                Bounded(NonBlank(entry?.DetectedLanguageName) ?? NonBlank(state.DetectedLanguageName)),
                PronunciationAvailable(state, entry),
                lookupLanguageCode);
        // Each field may be within bounds on its own yet too large together, so this throws before
        // anything is built.
        ValidateTotal(presentationFields);
        // A non-empty compatibility Guid from the context wins. Otherwise the Guid comes from the
        // long generation through the adapter.
        var generation = state.Context?.CompatibilityGeneration is { } compatibility && compatibility != Guid.Empty
            ? compatibility
            : PresentationGenerationAdapter.FromOrdinaryGeneration(state.Generation);

        // A TranslationQuotaExhausted failure is never marked retryable, whatever its Retryable
        // flag says. DPI falls back to 96 when missing or not positive, and pointer coordinates
        // fall back to 0.
        return new LookupPresentationState(
            generation,
            state.Generation,
            MapStatus(state.Status),
            presentationFields,
            state.Failure is null
                ? null
                : new PresentationFailure(
                    MapFailure(state.Failure.Kind),
                    state.Failure.Kind != LookupFailureKind.TranslationQuotaExhausted && state.Failure.Retryable,
                    state.Failure.Quota is null
                        ? null
                        : new PresentationQuotaSnapshot(
                            state.Failure.Quota.Used,
                            state.Failure.Quota.Limit,
                            state.Failure.Quota.Remaining,
                            state.Failure.Quota.ResetAt),
                    MapFailureCode(state.Failure.Kind, state.Failure.Code)),
            MapPronunciation(state.Pronunciation, entry, state.NextPronunciationSpeed),
            new PresentationCaptureGeometry(state.Context?.PointerX ?? 0, state.Context?.PointerY ?? 0, state.Context?.Dpi is > 0 ? state.Context.Dpi : 96));
    }
    private static LookupPresentationStatus MapStatus(LookupStatus status) => status switch
    {
        LookupStatus.Capturing => LookupPresentationStatus.Capturing,
        LookupStatus.Loading => LookupPresentationStatus.Loading,
        LookupStatus.Streaming => LookupPresentationStatus.Streaming,
        LookupStatus.Success => LookupPresentationStatus.Success,
        LookupStatus.NoWord => LookupPresentationStatus.NoWord,
        LookupStatus.Error => LookupPresentationStatus.Error,
        LookupStatus.Interrupted => LookupPresentationStatus.Interrupted,
        _ => throw new ArgumentOutOfRangeException(nameof(status))
    };

    /// <summary>
    /// Failure kinds not listed here map to None rather than throwing, unlike MapStatus.
    /// </summary>
    private static PresentationFailureKind MapFailure(LookupFailureKind kind) => kind switch
    {
        LookupFailureKind.Capture => PresentationFailureKind.Capture,
        LookupFailureKind.Unauthorized => PresentationFailureKind.Unauthorized,
        LookupFailureKind.RateLimited => PresentationFailureKind.RateLimited,
        LookupFailureKind.Network => PresentationFailureKind.Network,
        LookupFailureKind.Timeout => PresentationFailureKind.Timeout,
        LookupFailureKind.Protocol => PresentationFailureKind.Protocol,
        LookupFailureKind.Ocr => PresentationFailureKind.Ocr,
        LookupFailureKind.LanguageModel => PresentationFailureKind.LanguageModel,
        LookupFailureKind.NoWord => PresentationFailureKind.NoWord,
        LookupFailureKind.Server => PresentationFailureKind.Server,
        LookupFailureKind.Interrupted => PresentationFailureKind.Interrupted,
        LookupFailureKind.TranslationQuotaExhausted => PresentationFailureKind.TranslationQuotaExhausted,
        _ => PresentationFailureKind.None
    };

    /// <summary>
    /// Only Capture failures keep a code, and only these two exact codes. Any other code, or any
    /// other kind, gives null.
    /// </summary>
    private static string? MapFailureCode(LookupFailureKind kind, string? code)
        => kind == LookupFailureKind.Capture && code is "capture_accesslost" or "capture_invalidframe"
            ? code
            : null;

    /// <summary>
    /// Unknown pronunciation statuses fall back to Idle. Retryable is false when there is no
    /// failure. The speed comes from the lookup state's NextPronunciationSpeed, not from
    /// PronunciationState.Speed.
    /// </summary>
    private static PresentationPronunciationState MapPronunciation(PronunciationState pronunciation, TranslationEntry? entry, string nextSpeed)
        => new(
            pronunciation.Status switch
            {
                PronunciationStatus.Idle => PresentationPronunciationStatus.Idle,
                PronunciationStatus.Loading => PresentationPronunciationStatus.Loading,
                PronunciationStatus.Ready => PresentationPronunciationStatus.Ready,
                PronunciationStatus.Error => PresentationPronunciationStatus.Error,
                _ => PresentationPronunciationStatus.Idle
            },
            IsSupportedAudioUrl(pronunciation.Response?.PronunciationUrl) || IsSupportedAudioUrl(entry?.PronunciationUrl),
            pronunciation.Failure?.Retryable ?? false,
            nextSpeed);

    /// <summary>
    /// Relative URIs and schemes other than http and https, such as file, are treated as
    /// unavailable.
    /// </summary>
    private static bool IsSupportedAudioUrl(Uri? url)
        => url is { IsAbsoluteUri: true, Scheme: "http" or "https" };

    /// <summary>
    /// Uses the same two URL checks as MapPronunciation, so the field-level flag and the
    /// pronunciation state agree.
    /// </summary>
    private static bool PronunciationAvailable(LookupState state, TranslationEntry? entry)
        => IsSupportedAudioUrl(state.Pronunciation.Response?.PronunciationUrl) || IsSupportedAudioUrl(entry?.PronunciationUrl);

    /// <summary>
    /// Tries the entry's lookup language, then its pronunciation language, then the context source
    /// language. Example: no entry and source "AUTO" gives null, because "auto" is matched without
    /// regard to case.
    /// </summary>
    private static string? LookupLanguageCode(LookupState state, TranslationEntry? entry)
    {
        var lookup = NonBlank(entry?.LookupLang);
        if (lookup is not null)
        {
            return lookup;
        }

        var pronunciation = NonBlank(entry?.PronunciationLang);
        if (pronunciation is not null)
        {
            return pronunciation;
        }

        var source = NonBlank(state.Context?.SourceLanguage);
        return source is null || string.Equals(source, "auto", StringComparison.OrdinalIgnoreCase) ? null : source;
    }

    private static string? Field(IReadOnlyDictionary<string, string>? fields, params string[] names)
    {
        if (fields is null)
        {
            return null;
        }
        foreach (var name in names)
        {
            // Blank values are skipped, so a later key can still supply the value.
            if (fields.TryGetValue(name, out var value) && NonBlank(value) is { } normalized)
            {
                return normalized;
            }
        }
        return null;
    }

    private static string? Bounded(string? value)
        => PresentationLimits.RequireBounded(value, nameof(value));

    /// <summary>
    /// Whitespace-only strings count as missing, and kept values are trimmed.
    /// </summary>
    private static string? NonBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void ValidateTotal(LookupPresentationFields fields)
    {
        // Null fields are left out of the sum. Counting UTF-8 bytes rather than characters means
        // "é" counts as 2.
        var total = new[]
        {
            fields.Headword, fields.Phonetic, fields.PartOfSpeech, fields.Meaning,
            fields.SourceSentence, fields.SentenceTranslation, fields.DetectedLanguageName
        }.Where(value => value is not null).Sum(value => System.Text.Encoding.UTF8.GetByteCount(value!));
        if (total > PresentationLimits.MaximumStateUtf8Bytes)
        {
            throw new ArgumentOutOfRangeException(nameof(fields));
        }
    }
}
