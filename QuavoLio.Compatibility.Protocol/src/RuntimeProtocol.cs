/*
 * Defines the vocabulary of the runtime channel between the service and the agent: bit-flag sets
 * for capabilities and readiness, operation codes, byte-sized enumerations for gestures,
 * shortcuts, text fields, capture sources, failures and pronunciation, generation phases, and the
 * frame size limits. The session lifecycle checks an agent's readiness report against these
 * values. The reported revision must equal Version, the capabilities must hold every Bridge bit,
 * and the readiness flags must hold the required bits.
 */
namespace QuavoLio.Compatibility.Protocol;

/// <summary>
/// Each capability is a single power of two, so sets combine with | and are tested with &amp;; None
/// is the empty set.
/// </summary>
[Flags]
public enum RuntimeCapability : uint
{
    None = 0,
    Trigger = 1 << 0,
    ForegroundClassification = 1 << 1,
    Capture = 1 << 2,
    Presentation = 1 << 3,
    Accessibility = 1 << 4,
    Ownership = 1 << 5
}

public static class RuntimeCapabilities
{
    /// <summary>
    /// Complete holds all six bits, 0x3F.
    /// </summary>
    public const RuntimeCapability Complete = RuntimeCapability.Trigger | RuntimeCapability.ForegroundClassification | RuntimeCapability.Capture | RuntimeCapability.Presentation | RuntimeCapability.Accessibility | RuntimeCapability.Ownership;
    /// <summary>
    /// Bridge leaves out Presentation and Accessibility: 1+2+4+32 = 0x27. An agent reporting
    /// Complete still passes the lifecycle check, because that check masks with Bridge.
    /// </summary>
    public const RuntimeCapability Bridge = RuntimeCapability.Trigger | RuntimeCapability.ForegroundClassification | RuntimeCapability.Capture | RuntimeCapability.Ownership;
}

/// <summary>
/// The lifecycle requires RuntimeEndpoint and TriggerEndpoint, 0x01|0x08 = 0x09; CapturePreflight
/// and PresentationHost are not tested there.
/// </summary>
[Flags]
public enum RuntimeReadinessFlags : byte
{
    None = 0,
    RuntimeEndpoint = 1 << 0,
    CapturePreflight = 1 << 1,
    PresentationHost = 1 << 2,
    TriggerEndpoint = 1 << 3
}

public enum RuntimeFlags : uint
{
    None = 0
}

/// <summary>
/// Codes are grouped in ranges with gaps between them. A peer only understands a code if it was
/// built with the same number, so renumbering one breaks agreement at the same Version.
/// </summary>
public enum RuntimeOperation : ushort
{
    AgentReady = 0x0001,
    OwnershipPrepared = 0x0002,
    OwnershipYielded = 0x0003,
    OwnershipCommit = 0x0004,
    OwnershipCommitted = 0x0005,
    OrdinaryTrigger = 0x000A,
    CaptureBegin = 0x0014,
    CaptureChunk = 0x0015,
    CaptureComplete = 0x0016,
    Loading = 0x001E,
    FieldDelta = 0x001F,
    Language = 0x0020,
    PronunciationState = 0x0021,
    Success = 0x0022,
    Failure = 0x0023,
    Cancel = 0x0024,
    RetryRequested = 0x0028,
    PronunciationRequested = 0x0029,
    CloseRequested = 0x002A,
    CloseAcknowledged = 0x002B,
    Health = 0x0032,
    RegionGesture = 0x003C,
    CopyRequest = 0x003D,
    CopyResult = 0x003E,
    RegionTrigger = 0x003F,
    OverlaySet = 0x0040,
    OverlayClear = 0x0041,
    OverlayClose = 0x0042,
    ShortcutTarget = 0x0043
}

/// <summary>
/// The byte-sized enumerations start at 1, so a zero byte matches no named member.
/// </summary>
public enum RuntimeRegionPhase : byte
{
    Armed = 1,
    Pressed = 2,
    Began = 3,
    Changed = 4,
    Completed = 5,
    Cancelled = 6
}

public enum RuntimeShortcutKind : byte
{
    ModifierTap = 1,
    Combination = 2
}

public enum RuntimeTextField : byte
{
    Headword = 1,
    Phonetic = 2,
    PartOfSpeech = 3,
    Meaning = 4,
    SourceSentence = 5,
    SentenceTranslation = 6,
    DetectedLanguage = 7
}

public enum RuntimeCaptureProvider : byte
{
    Dxgi = 1,
    Gdi = 2,
    Wgc = 3
}

public enum RuntimeFailureCategory : byte
{
    UnsupportedForeground = 1,
    CaptureDenied = 2,
    CaptureUnavailable = 3,
    InvalidGeometry = 4,
    OutputTooLarge = 5,
    InvalidFrame = 6,
    EncodeFailed = 7,
    System = 8,
    Unauthorized = 9,
    RateLimited = 10,
    Network = 11,
    Timeout = 12,
    Protocol = 13,
    Ocr = 14,
    LanguageModel = 15,
    NoWord = 16,
    Server = 17,
    Interrupted = 18
}

/// <summary>
/// Unlike the byte enumerations, this one has the default int type and starts at Idle = 0.
/// </summary>
public enum RuntimeGenerationPhase
{
    Idle = 0,
    PublishingCapture = 1,
    AwaitingLoading = 2,
    Loading = 3,
    Streaming = 4,
    Success = 5,
    Failure = 6,
    Closing = 7,
    Closed = 8,
    Cancelled = 9
}

public enum RuntimePronunciationStatus : byte
{
    Idle = 1,
    Loading = 2,
    Ready = 3,
    Error = 4
}

public static class RuntimeProtocol
{
    /// <summary>
    /// An agent whose reported RuntimeRevision differs from this value is stopped during start.
    /// </summary>
    public const ushort Version = 4;
    public const int HeaderSize = 40;
    public const int MaximumFrameSize = 64 * 1024;
    /// <summary>
    /// 65536 - 40 = 65496 payload bytes per frame.
    /// </summary>
    public const int MaximumPayloadSize = MaximumFrameSize - HeaderSize;
    /// <summary>
    /// 20 MiB is 20,971,520 bytes, far above one frame's payload, so a full capture cannot fit in a
    /// single frame.
    /// </summary>
    public const int MaximumCaptureBytes = 20 * 1024 * 1024;
    public const int MaximumTextFieldBytes = 16 * 1024;
    public const int MaximumGenerationTextBytes = 256 * 1024;
    public const int MaximumCaptureDimension = 8192;
}
