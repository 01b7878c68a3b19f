/*
 * Immutable records that hold one lookup's progress and its pronunciation sub-state. Their Idle
 * instances are the starting defaults.
 */
namespace QuavoLio.Core.Lookup;

public sealed record LookupState(
    long Generation,
    LookupStatus Status,
    LookupTriggerContext? Context = null,
    CaptureResult? Capture = null,
    IReadOnlyDictionary<string, string>? Fields = null,
    LookupResponse? Response = null,
    LookupFailure? Failure = null)
{
    /// <summary>
    /// Generation 0 marks the idle state; LookupPresentationMapper.Map rejects it.
    /// </summary>
    public static LookupState Idle { get; } = new(0, LookupStatus.Idle);

    public PronunciationState Pronunciation { get; init; } = PronunciationState.Idle;
    /// <summary>
    /// The speed requested for the next pronunciation, "normal" unless set.
    /// </summary>
    public string NextPronunciationSpeed { get; init; } = "normal";
    public string? DetectedLanguageName { get; init; }
}

public sealed record PronunciationState(
    PronunciationStatus Status,
    PronunciationResponse? Response = null,
    LookupFailure? Failure = null)
{
    public static PronunciationState Idle { get; } = new(PronunciationStatus.Idle);
    public string? Speed { get; init; }
}
