/*
 * Lookup status, failure and event-kind enums, plus the platform contract for capturing, showing
 * and closing.
 */
namespace QuavoLio.Core.Lookup;

public enum LookupStatus
{
    Idle,
    Capturing,
    Loading,
    Streaming,
    Success,
    NoWord,
    Error,
    Interrupted
}

public enum LookupFailureKind
{
    None,
    Capture,
    Unauthorized,
    RateLimited,
    Network,
    Timeout,
    Protocol,
    Ocr,
    LanguageModel,
    NoWord,
    Server,
    Interrupted,
    TranslationQuotaExhausted
}

public enum ShellSurfaceKind
{
    None,
    Start,
    Search,
    StartOrSearch
}

/// <summary>
/// There is no None member: AccessLost is 0, so default(CaptureFailureKind) reads as AccessLost.
/// </summary>
public enum CaptureFailureKind
{
    AccessLost,
    ProviderUnavailable,
    CaptureNotAvailable,
    InvalidGeometry,
    OutputTooLarge,
    InvalidFrame,
    EncodeFailed,
    System
}

public enum SseEventKind
{
    Unknown,
    FieldDelta,
    Language,
    Completed,
    Error,
    Done,
    ParagraphFieldDelta,
    ParagraphLanguage,
    ParagraphCompleted,
    ParagraphError
}

public enum PronunciationStatus
{
    Idle,
    Loading,
    Ready,
    Error
}

/// <summary>
/// With byte values 1 and 2, default(LookupTriggerOrigin) is 0, which matches no named member, so
/// an unset origin stands apart from both.
/// </summary>
public enum LookupTriggerOrigin : byte
{
    Ordinary = 1,
    AdministratorCompatibility = 2
}

public interface ILookupPlatform
{
    ValueTask<CaptureResult> CaptureAsync(
        LookupTriggerContext context,
        CancellationToken token);
    /// <summary>
    /// global:: anchors the name at the root namespace, so it resolves to QuavoLio.Lookup.Contracts
    /// and not to anything nested under QuavoLio.Core.
    /// </summary>
    ValueTask ShowAsync(
        global::QuavoLio.Lookup.Contracts.LookupPresentationState state,
        CancellationToken token);
    ValueTask CloseAsync(
        CancellationToken token);
}
