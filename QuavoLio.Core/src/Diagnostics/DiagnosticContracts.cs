/*
 * Declares the diagnostic vocabulary: severities, outcomes, error categories, milestones,
 * subsystems, recovery reasons, queue priorities and capture providers. It also holds the local
 * sink contract, the input-health counters and their event, and the base type for upload events.
 * Upload events validate their values in their constructors, so any instance that exists has
 * passed its checks, and each subtype names itself through EventName.
 */
namespace QuavoLio.Core.Diagnostics;

// Enums are stored as their integer values (DiagnosticEventJson): append members, never renumber.

public enum DiagnosticSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2
}

public enum DiagnosticOutcome
{
    Started = 0,
    Succeeded = 1,
    Failed = 2,
    TimedOut = 3,
    Cancelled = 4
}

public enum DiagnosticErrorCategory
{
    /// <summary>
    /// None is zero, so a default-initialized field reads as having no error category.
    /// </summary>
    None = 0,
    CaptureUnavailable = 1,
    Authentication = 2,
    Network = 3,
    RateLimited = 4,
    Timeout = 5,
    Protocol = 6,
    Unknown = 7
}

public enum DiagnosticMilestoneKind
{
    CaptureStarted = 0,
    CaptureCompleted = 1,
    LookupCompleted = 2,
    EmptyResult = 3,
    OverlayClosed = 4,
    PronunciationFetchReady = 5,
    PronunciationFetchFailed = 6,
    PronunciationPlaybackRequested = 7
}

public enum DiagnosticMilestoneSubsystem
{
    None = 0,
    Capture = 1,
    Network = 2
}

public enum DiagnosticMilestoneOutcome
{
    Started = 0,
    Succeeded = 1,
    Failed = 2,
    TimedOut = 3,
    Cancelled = 4
}

public enum DiagnosticSubsystem
{
    Settings = 0,
    Session = 1,
    Network = 2,
    InputHook = 3,
    Capture = 4,
    Lifecycle = 5,
    Diagnostics = 6
}

public enum DiagnosticRecoveryReason
{
    Startup = 0,
    Resume = 1,
    Unlock = 2,
    RemoteReconnect = 3,
    DisplayChanged = 4,
    DeviceChanged = 5,
    DeviceLost = 6,
    NetworkChanged = 7,
    HealthCheck = 8,
    Manual = 9
}

public enum DiagnosticQueuePriority
{
    Low = 0,
    Normal = 1,
    High = 2
}

public enum CaptureProviderKind
{
    /// <summary>
    /// Unknown is zero, so a default-initialized field reads as an unknown provider.
    /// </summary>
    Unknown = 0,
    Dxgi = 1,
    Gdi = 2,
    Wgc = 3
}

/// <summary>Receives local diagnostic records.</summary>
public interface IDiagnosticSink
{
    void Write(LocalDiagnosticEvent value);
}

/// <summary>
/// A value-equality struct of 64-bit counts; LastRepairError is held as a number like the counters.
/// </summary>
public readonly record struct InputHealthCounters(
    long KeyboardEvents,
    long MouseEvents,
    long RecognizedTriggers,
    long RejectedShortcutEvents,
    long DroppedTriggers,
    long RepairAttempts,
    long RepairSuccesses,
    long RepairFailures,
    long LastRepairError);

public sealed record InputHealthDiagnostic : LocalDiagnosticEvent
{
    /// <summary>
    /// Passes the first four arguments to the base record and keeps the rest as read-only
    /// properties; the parameters share the properties' names, so the assignments need "this".
    /// </summary>
    public InputHealthDiagnostic(
        DateTimeOffset TimestampUtc,
        DiagnosticSeverity Severity,
        Guid LaunchId,
        Guid SessionId,
        long MonitorGeneration,
        InputHealthCounters Counters,
        long ManagedTriggers,
        long OwnershipRejections,
        long DispatcherRejections) : base(
            TimestampUtc,
            Severity,
            LaunchId,
            SessionId)
    {
        this.MonitorGeneration = MonitorGeneration;
        this.Counters = Counters;
        this.ManagedTriggers = ManagedTriggers;
        this.OwnershipRejections = OwnershipRejections;
        this.DispatcherRejections = DispatcherRejections;
    }

    public long MonitorGeneration { get; }

    public InputHealthCounters Counters { get; }

    public long ManagedTriggers { get; }

    public long OwnershipRejections { get; }

    public long DispatcherRejections { get; }

    /// <summary>
    /// The name is fixed for the type, so every instance reports as input.health.
    /// </summary>
    public override string EventName => "input.health";
}

public static class UploadEventLimits
{
    /// <summary>
    /// Two fixed UTC bounds with zero offset, built once when the type is initialized.
    /// </summary>
    public static DateTimeOffset EarliestTimestampUtc { get; } = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public static DateTimeOffset LatestTimestampUtc { get; } = new(2100, 1, 1, 0, 0, 0, TimeSpan.Zero);
}

/// <summary>Base type for the closed set of uploadable diagnostic events.</summary>
public abstract record UploadDiagnosticEvent
{
    /// <summary>
    /// A private protected constructor means only types in this assembly can derive, so outside
    /// code cannot add upload events; the timestamp is checked before it is stored.
    /// </summary>
    private protected UploadDiagnosticEvent(DateTimeOffset timestampUtc)
    {
        UploadValidation.Timestamp(timestampUtc, nameof(timestampUtc));
        TimestampUtc = timestampUtc;
    }

    public DateTimeOffset TimestampUtc { get; }

    public abstract string EventName { get; }
}

public sealed record ClientStartedUpload : UploadDiagnosticEvent
{
    public ClientStartedUpload(DateTimeOffset timestampUtc, UploadLaunchKind launchKind, UploadClientMode mode, UploadSafeModeReason safeModeReason, int startupMilliseconds)
        : base(timestampUtc)
    {
        // Every enum and the startup time are checked before any property is set, so a bad
        // argument throws before anything is stored; the startup time is checked against 3,600,000
        // ms, which is one hour.
        UploadValidation.Enum(launchKind, nameof(launchKind));
        UploadValidation.Enum(mode, nameof(mode));
        UploadValidation.Enum(safeModeReason, nameof(safeModeReason));
        UploadValidation.Range(startupMilliseconds, 3_600_000, nameof(startupMilliseconds));
        LaunchKind = launchKind;
        Mode = mode;
        SafeModeReason = safeModeReason;
        StartupMilliseconds = startupMilliseconds;
    }

    public UploadLaunchKind LaunchKind { get; }
    public UploadClientMode Mode { get; }
    public UploadSafeModeReason SafeModeReason { get; }
    public int StartupMilliseconds { get; }
    public override string EventName => "client.started";
}
