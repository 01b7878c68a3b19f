/*
 * Declares the contracts shared by lookup logic and the result overlay: status, failure and layout
 * enums, card size constants, and interfaces through which the overlay requests retry, close,
 * pronunciation, the Pro view, administrator recovery and enrollment. Every action method takes a
 * Guid generation along with a cancellation token. The playback tracker exposes a sequence counter
 * and an event raised when autoplay is invalidated.
 */
namespace QuavoLio.Lookup.Contracts;

/// <summary>
/// This enum and the status enums below start at 1, so a default value of 0 matches no member;
/// PresentationFailureKind and AdministratorRecoveryKind instead reserve 0 for None.
/// </summary>
public enum PresentationContentKind : byte
{
    Lookup = 1,
    ParagraphTranslation = 2
}

public enum PresentationOverlaySide : byte
{
    Below = 1,
    Above = 2
}

public enum PresentationInteractionKind : byte
{
    Move = 1,
    Close = 2,
    DragStarted = 3,
    DragEnded = 4
}

public enum PresentationFailureKind : byte
{
    None = 0,
    Capture = 1,
    Unauthorized = 2,
    RateLimited = 3,
    Network = 4,
    Timeout = 5,
    Protocol = 6,
    Ocr = 7,
    LanguageModel = 8,
    NoWord = 9,
    Server = 10,
    Interrupted = 11,
    TranslationQuotaExhausted = 12
}

public enum PresentationPronunciationStatus : byte
{
    Idle = 1,
    Loading = 2,
    Ready = 3,
    Error = 4
}

public enum LookupPresentationStatus : byte
{
    Capturing = 1,
    Loading = 2,
    Streaming = 3,
    Success = 4,
    NoWord = 5,
    Error = 6,
    Interrupted = 7
}

public interface ILookupPresentation
{
    ValueTask ShowAsync(
        LookupPresentationState state,
        CancellationToken cancellationToken);

    ValueTask CloseAsync(CancellationToken cancellationToken);
}

public interface IPlaybackSessionTracker
{
    long CurrentSequence { get; }
    long RecordManualPlayback();
    void InvalidateAutoplay();
    event Action AutoplayInvalidated;
}

public interface IParagraphTranslationActions
{
    ValueTask RequestParagraphRetryAsync(
        Guid generation,
        CancellationToken cancellationToken);

    ValueTask RequestParagraphCloseAsync(
        Guid generation,
        CancellationToken cancellationToken);
}

/// <summary>
/// The first four constants are card dimensions, with the defaults of 420 by 400 above the minimums
/// of 360 and 157; the last three are distances and sizes used for holding, dragging and resizing.
/// </summary>
public static class OverlayCardSizeMetrics
{
    public const double DefaultWidth = 420.0;
    public const double DefaultMaximumHeight = 400.0;
    public const double MinimumWidth = 360.0;
    /// <summary>
    /// This is the lower bound of the card's maximum height, not a minimum for the card's height
    /// itself.
    /// </summary>
    public const double MinimumMaximumHeight = 157.0;
    public const double HeightHoldDistance = 8.0;
    public const double DragThreshold = 3.0;
    public const double ResizeHandleSize = 24.0;
}

public enum PresentationCardSizeKind
{
    Area = 0,
    Select = 1
}

public enum AdministratorRecoveryKind : byte
{
    None = 0,
    Enable = 1,
    Repair = 2
}

public interface IPresentationActions
{
    ValueTask RequestRetryLookupAsync(
        Guid generation,
        CancellationToken cancellationToken);

    ValueTask RequestPronunciationAsync(
        Guid generation,
        CancellationToken cancellationToken);

    ValueTask RequestCloseAsync(
        Guid generation,
        CancellationToken cancellationToken);
}

public interface IPresentationMembershipActions
{
    ValueTask RequestViewProAsync(
        Guid generation,
        CancellationToken cancellationToken);
}

public interface IPresentationAdministratorRecoveryActions
{
    /// <summary>
    /// None means no recovery applies.
    /// </summary>
    AdministratorRecoveryKind RecoveryKind { get; }

    ValueTask RequestAdministratorRecoveryAsync(
        Guid generation,
        CancellationToken cancellationToken);
}

public interface ILookupLearningActions
{
    ValueTask<bool> EnrollAsync(
        Guid generation,
        LookupPresentationFields fields,
        CancellationToken cancellationToken);
}

/// <summary>
/// The Guid lookupId overload is added alongside the inherited one, so an implementer must provide
/// both EnrollAsync methods.
/// </summary>
public interface ILookupQueryLearningActions : ILookupLearningActions
{
    ValueTask<bool> EnrollAsync(
        Guid generation,
        Guid lookupId,
        LookupPresentationFields fields,
        CancellationToken cancellationToken);
}
