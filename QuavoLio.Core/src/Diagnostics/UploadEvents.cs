/*
 * Defines the immutable diagnostic event records that an upload carries and the envelope that
 * groups them. Each event record passes its timestamp to the UploadDiagnosticEvent base and checks
 * each argument with UploadValidation before storing anything. Enums go through
 * UploadValidation.Enum and numbers go through UploadValidation.Range with an upper limit, so a
 * constructed event has already passed these checks. Each record reports a fixed EventName string
 * naming its kind. UploadEnvelope groups one to twenty such events with a schema version,
 * installation ID, client version and Windows build, validating them the same way before copying
 * the event list.
 */
namespace QuavoLio.Core.Diagnostics;

/// <summary>
/// Timing and display context of one lookup. The three millisecond fields share a limit of
/// 3,600,000, which is one hour; monitor count is capped at 32 and the DPI bucket at 800.
/// </summary>
public sealed record LookupPerformanceUpload : UploadDiagnosticEvent
{
    public LookupPerformanceUpload(DateTimeOffset timestampUtc, CaptureProviderKind provider, int monitorCount, int dpiBucket, int captureMilliseconds, int firstTokenMilliseconds, int completionMilliseconds)
        : base(timestampUtc)
    {
        // A failing check throws out of the constructor, so no instance carrying an unchecked
        // value is ever returned to the caller.
        UploadValidation.Enum(provider, nameof(provider));
        UploadValidation.Range(monitorCount, 32, nameof(monitorCount));
        UploadValidation.Range(dpiBucket, 800, nameof(dpiBucket));
        UploadValidation.Range(captureMilliseconds, 3_600_000, nameof(captureMilliseconds));
        UploadValidation.Range(firstTokenMilliseconds, 3_600_000, nameof(firstTokenMilliseconds));
        UploadValidation.Range(completionMilliseconds, 3_600_000, nameof(completionMilliseconds));
        Provider = provider;
        MonitorCount = monitorCount;
        DpiBucket = dpiBucket;
        CaptureMilliseconds = captureMilliseconds;
        FirstTokenMilliseconds = firstTokenMilliseconds;
        CompletionMilliseconds = completionMilliseconds;
    }

    public CaptureProviderKind Provider { get; }
    public int MonitorCount { get; }
    public int DpiBucket { get; }
    public int CaptureMilliseconds { get; }
    public int FirstTokenMilliseconds { get; }
    public int CompletionMilliseconds { get; }
    public override string EventName => "lookup.performance";
}

/// <summary>
/// Lookup result paired with an error category; both are checked only as enum values, so no numeric
/// limits apply here.
/// </summary>
public sealed record LookupOutcomeUpload : UploadDiagnosticEvent
{
    public LookupOutcomeUpload(DateTimeOffset timestampUtc, UploadLookupOutcome outcome, UploadErrorCategory errorCategory)
        : base(timestampUtc)
    {
        UploadValidation.Enum(outcome, nameof(outcome));
        UploadValidation.Enum(errorCategory, nameof(errorCategory));
        Outcome = outcome;
        ErrorCategory = errorCategory;
    }

    public UploadLookupOutcome Outcome { get; }
    public UploadErrorCategory ErrorCategory { get; }
    public override string EventName => "lookup.outcome";
}

/// <summary>
/// Attempt count is capped at 100 and duration at 3,600,000 ms. The checks run in parameter order,
/// so when several arguments are invalid the first one is the one reported.
/// </summary>
public sealed record RecoveryOutcomeUpload : UploadDiagnosticEvent
{
    public RecoveryOutcomeUpload(DateTimeOffset timestampUtc, UploadRecoverySubsystem subsystem, UploadRecoveryReason reason, int attemptCount, UploadRecoveryOutcome outcome, int durationMilliseconds)
        : base(timestampUtc)
    {
        UploadValidation.Enum(subsystem, nameof(subsystem));
        UploadValidation.Enum(reason, nameof(reason));
        UploadValidation.Range(attemptCount, 100, nameof(attemptCount));
        UploadValidation.Enum(outcome, nameof(outcome));
        UploadValidation.Range(durationMilliseconds, 3_600_000, nameof(durationMilliseconds));
        Subsystem = subsystem;
        Reason = reason;
        AttemptCount = attemptCount;
        Outcome = outcome;
        DurationMilliseconds = durationMilliseconds;
    }

    public UploadRecoverySubsystem Subsystem { get; }
    public UploadRecoveryReason Reason { get; }
    public int AttemptCount { get; }
    public UploadRecoveryOutcome Outcome { get; }
    public int DurationMilliseconds { get; }
    public override string EventName => "recovery.outcome";
}

/// <summary>
/// SafeModeSelected is the only argument not passed to UploadValidation, since every bool value is
/// accepted.
/// </summary>
public sealed record CrashDetectedUpload : UploadDiagnosticEvent
{
    public CrashDetectedUpload(DateTimeOffset timestampUtc, UploadStartupPhase startupPhase, UploadClientMode mode, int crashLoopCount, bool safeModeSelected)
        : base(timestampUtc)
    {
        UploadValidation.Enum(startupPhase, nameof(startupPhase));
        UploadValidation.Enum(mode, nameof(mode));
        UploadValidation.Range(crashLoopCount, 100, nameof(crashLoopCount));
        StartupPhase = startupPhase;
        Mode = mode;
        CrashLoopCount = crashLoopCount;
        SafeModeSelected = safeModeSelected;
    }

    public UploadStartupPhase StartupPhase { get; }
    public UploadClientMode Mode { get; }
    public int CrashLoopCount { get; }
    public bool SafeModeSelected { get; }
    public override string EventName => "crash.detected";
}

/// <summary>
/// Uses the same one-hour duration limit as the lookup and recovery events, and the same error
/// category enum as LookupOutcomeUpload.
/// </summary>
public sealed record UpdateOutcomeUpload : UploadDiagnosticEvent
{
    public UpdateOutcomeUpload(DateTimeOffset timestampUtc, UploadUpdateOperation operation, UploadUpdateOutcome outcome, UploadErrorCategory errorCategory, int durationMilliseconds)
        : base(timestampUtc)
    {
        UploadValidation.Enum(operation, nameof(operation));
        UploadValidation.Enum(outcome, nameof(outcome));
        UploadValidation.Enum(errorCategory, nameof(errorCategory));
        UploadValidation.Range(durationMilliseconds, 3_600_000, nameof(durationMilliseconds));
        Operation = operation;
        Outcome = outcome;
        ErrorCategory = errorCategory;
        DurationMilliseconds = durationMilliseconds;
    }

    public UploadUpdateOperation Operation { get; }
    public UploadUpdateOutcome Outcome { get; }
    public UploadErrorCategory ErrorCategory { get; }
    public int DurationMilliseconds { get; }
    public override string EventName => "update.outcome";
}

public sealed record UploadEnvelope
{
    /// <summary>
    /// Validates every argument before assigning any property, so an envelope either holds fully
    /// checked data or is not created at all.
    /// </summary>
    public UploadEnvelope(int schemaVersion, Guid installationId, string clientVersion, string windowsBuild, IReadOnlyList<UploadDiagnosticEvent> events)
    {
        // Only schema version 1 is accepted; any other value, such as 2, throws
        // ArgumentOutOfRangeException.
        if (schemaVersion != 1) { throw new ArgumentOutOfRangeException(nameof(schemaVersion)); }
        if (installationId == Guid.Empty) { throw new ArgumentException("The installation ID must not be empty.", nameof(installationId)); }
        // Both strings are limited to 32 characters by the same SafeToken rule.
        UploadValidation.SafeToken(clientVersion, 32, nameof(clientVersion));
        UploadValidation.SafeToken(windowsBuild, 32, nameof(windowsBuild));
        ArgumentNullException.ThrowIfNull(events);
        // Zero events throw, as do 21 events, while 1 through 20 pass. The null check above must
        // run first, because reading Count on a null list would fail.
        if (events.Count is < 1 or > 20) { throw new ArgumentException("An upload envelope must contain one to twenty events.", nameof(events)); }
        if (events.Any(item => item is null)) { throw new ArgumentException("Upload events must not contain null items.", nameof(events)); }
        SchemaVersion = schemaVersion;
        InstallationId = installationId;
        ClientVersion = clientVersion;
        WindowsBuild = windowsBuild;
        // ToArray copies the list, so later changes to the caller's list do not reach the
        // envelope. Record equality still compares this array by reference, not element by
        // element.
        Events = events.ToArray();
    }

    public int SchemaVersion { get; }
    public Guid InstallationId { get; }
    public string ClientVersion { get; }
    public string WindowsBuild { get; }
    public IReadOnlyList<UploadDiagnosticEvent> Events { get; }
}
