/*
 * Immutable records carry a lookup's translation entry, response envelope, pronunciation result,
 * quota counts and failure details, and a static helper turns a positive generation number into a
 * Guid.
 */
namespace QuavoLio.Core.Lookup;

public sealed record TranslationEntry(
    string Headword,
    string PartOfSpeech,
    string Meaning,
    string Sentence,
    string SentenceTranslation,
    string Phonetic,
    Uri PronunciationUrl,
    string? PronunciationLang = null,
    string? DetectedLanguageName = null,
    string? LookupLang = null)
{
    /// <summary>A headword with its meaning: the content that pronunciation and learning need.</summary>
    public bool HasWordContent => !string.IsNullOrWhiteSpace(Headword) && !string.IsNullOrWhiteSpace(Meaning);

    /// <summary>Word content, or a sentence translation alone.</summary>
    public bool HasContent => HasWordContent || !string.IsNullOrWhiteSpace(SentenceTranslation);
}

public sealed record LookupResponse(
    string RequestId,
    SelectedUnit SelectedUnit,
    TranslationEntry Entry,
    string SelectionReason,
    string? Error);

public sealed record PronunciationResponse(
    string LookupText,
    string Phonetic,
    Uri PronunciationUrl,
    string PronunciationSpeed = "normal")
{
    /// <summary>
    /// True only when the stored speed is exactly "normal" or "slow" and equals the request under
    /// ordinal, case-sensitive comparison, so "Slow" matches nothing.
    /// </summary>
    public bool MatchesSpeed(string requestedSpeed) =>
        (PronunciationSpeed is "normal" or "slow")
        && string.Equals(PronunciationSpeed, requestedSpeed, StringComparison.Ordinal);
}

public sealed record LookupQuotaSnapshot(
    int Used,
    int Limit,
    int Remaining,
    DateTimeOffset ResetAt)
{
    /// <summary>
    /// Remaining must equal the unused part of Limit, floored at zero: Used 12 with Limit 10 needs
    /// Remaining 0, and Used 3 with Limit 10 needs 7.
    /// </summary>
    public bool IsValid => Used >= 0 && Limit > 0 && Remaining == Math.Max(Limit - Used, 0);
}

public sealed record LookupFailure(
    LookupFailureKind Kind,
    string Code,
    string Message,
    bool Retryable)
{
    public int? RetryAfterSeconds { get; init; }
    public LookupQuotaSnapshot? Quota { get; init; }
}

public static class PresentationGenerationAdapter
{
    private static ReadOnlySpan<byte> Prefix => "HTPRES01"u8;

    public static Guid FromOrdinaryGeneration(long generation)
    {
        if (generation <= 0)
            throw new ArgumentOutOfRangeException(nameof(generation));

        // The first eight bytes hold the fixed prefix and the last eight hold the generation in
        // big-endian order, read back as big-endian, so generation 1 ends in seven zero bytes then
        // 01.
        Span<byte> bytes = stackalloc byte[16];
        Prefix.CopyTo(bytes);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(
            bytes[8..],
            generation);
        return new Guid(bytes, bigEndian: true);
    }
}
