namespace QuavoLio.Lookup.Contracts;

public sealed record PresentationQuotaSnapshot(int Used, int Limit, int Remaining, DateTimeOffset ResetAt);

public sealed record PresentationFailure(PresentationFailureKind Kind, bool Retryable, PresentationQuotaSnapshot? Quota = null, string? Code = null);

public readonly record struct PresentationCaptureGeometry(int PointerX, int PointerY, uint Dpi);

public sealed record PresentationPronunciationState(
    PresentationPronunciationStatus Status,
    bool Available,
    bool Retryable,
    /// <summary>
    /// The speed tier the next replay action should play. Defaults to "normal" so a fresh state or a
    /// lookup that produced no pronunciation yet still renders a stable first click.
    /// </summary>
    string NextSpeed = "normal")
{
    public static PresentationPronunciationState Idle { get; } = new(PresentationPronunciationStatus.Idle, Available: false, Retryable: false);
}

public sealed record LookupPresentationFields(
    string? Headword,
    string? Phonetic,
    string? PartOfSpeech,
    string? Meaning,
    string? SourceSentence,
    string? SentenceTranslation,
    string? DetectedLanguageName,
    bool PronunciationAvailable,
    /// <summary>
    /// Stable ASCII language code echoed from <see cref="LookupTargetSource.LanguageCode"/> that drove
    /// this lookup, so Presentation can attribute/continue the pronunciation second phase without
    /// re-deriving it. Null for views that did not originate from a lookup-linked audio query.
    /// </summary>
    string? LookupLanguageCode = null)
{
    public static LookupPresentationFields Empty { get; } = new(null, null, null, null, null, null, null, false);
}
