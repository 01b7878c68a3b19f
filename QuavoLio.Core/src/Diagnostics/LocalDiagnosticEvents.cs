/*
 * Defines immutable diagnostic events, each a sealed record deriving from LocalDiagnosticEvent.
 * Every constructor passes timestamp, severity, launch and session identifiers to the base
 * constructor, then checks its own payload arguments (enums through DiagnosticValidation.Enum,
 * numbers through DiagnosticValidation.Range with a ceiling per field) before any property is
 * assigned. Each record overrides EventName with a fixed string naming its event kind. The
 * payloads hold only enums, counts, durations and identifiers, with no free text.
 */
namespace QuavoLio.Core.Diagnostics;

public sealed record RecoveryDiagnostic : LocalDiagnosticEvent
{
    /// <summary>
    /// Holds the subsystem, reason and outcome of a recovery, plus the attempt number and how long
    /// it took.
    /// </summary>
    public RecoveryDiagnostic(
        DateTimeOffset TimestampUtc,
        DiagnosticSeverity Severity,
        Guid LaunchId,
        Guid SessionId,
        DiagnosticSubsystem Subsystem,
        DiagnosticRecoveryReason Reason,
        DiagnosticOutcome Outcome,
        int Attempt,
        long DurationMicroseconds) : base(
            TimestampUtc,
            Severity,
            LaunchId,
            SessionId)
    {
        DiagnosticValidation.Enum(
            Subsystem,
            nameof(Subsystem));
        DiagnosticValidation.Enum(
            Reason,
            nameof(Reason));
        DiagnosticValidation.Enum(
            Outcome,
            nameof(Outcome));
        // The attempt number is capped at 100 by the shared range check.
        DiagnosticValidation.Range(
            Attempt,
            100,
            nameof(Attempt));
        // 3_600_000_000 microseconds is 3,600 seconds, so a recovery is bounded at one hour. The
        // shutdown flush and milestone durations use the same ceiling.
        DiagnosticValidation.Range(
            DurationMicroseconds,
            3_600_000_000,
            nameof(DurationMicroseconds));
        this.Subsystem = Subsystem;
        this.Reason = Reason;
        this.Outcome = Outcome;
        this.Attempt = Attempt;
        this.DurationMicroseconds = DurationMicroseconds;
    }

    public DiagnosticSubsystem Subsystem { get; }

    public DiagnosticRecoveryReason Reason { get; }

    public DiagnosticOutcome Outcome { get; }

    public int Attempt { get; }

    public long DurationMicroseconds { get; }

    /// <summary>
    /// EventName is a computed property with no backing field. It therefore takes no part in the
    /// record's synthesized equality, which compares the payload properties and the base state.
    /// </summary>
    public override string EventName => "recovery.outcome";
}

public sealed record QueueDropDiagnostic : LocalDiagnosticEvent
{
    /// <summary>
    /// Reports how many queued items of one priority were dropped.
    /// </summary>
    public QueueDropDiagnostic(
        DateTimeOffset TimestampUtc,
        DiagnosticSeverity Severity,
        Guid LaunchId,
        Guid SessionId,
        DiagnosticQueuePriority Priority,
        long DroppedCount) : base(
            TimestampUtc,
            Severity,
            LaunchId,
            SessionId)
    {
        DiagnosticValidation.Enum(
            Priority,
            nameof(Priority));
        // The dropped count is capped at one billion. The field is a long, so this cap, not the
        // type, sets the real limit.
        DiagnosticValidation.Range(
            DroppedCount,
            1_000_000_000,
            nameof(DroppedCount));
        this.Priority = Priority;
        this.DroppedCount = DroppedCount;
    }

    public DiagnosticQueuePriority Priority { get; }

    public long DroppedCount { get; }

    public override string EventName => "queue.drop";
}

public sealed record ResourceSampleDiagnostic : LocalDiagnosticEvent
{
    /// <summary>
    /// Holds one resource snapshot: two memory figures in bytes, CPU in basis points and three
    /// handle counts.
    /// </summary>
    public ResourceSampleDiagnostic(
        DateTimeOffset TimestampUtc,
        DiagnosticSeverity Severity,
        Guid LaunchId,
        Guid SessionId,
        long WorkingSetBytes,
        long PrivateMemoryBytes,
        int CpuBasisPoints,
        int GdiHandleCount,
        int UserHandleCount,
        int ProcessHandleCount) : base(
            TimestampUtc,
            Severity,
            LaunchId,
            SessionId)
    {
        // 1_099_511_627_776 is 2^40, so each memory figure is capped at 1 TiB.
        DiagnosticValidation.Range(
            WorkingSetBytes,
            1_099_511_627_776,
            nameof(WorkingSetBytes));
        DiagnosticValidation.Range(
            PrivateMemoryBytes,
            1_099_511_627_776,
            nameof(PrivateMemoryBytes));
        // 10_000 basis points equals 100 percent, so a reading of 2_500 stands for 25 percent.
        DiagnosticValidation.Range(
            CpuBasisPoints,
            10_000,
            nameof(CpuBasisPoints));
        // The three handle counts share a ceiling of one million each.
        DiagnosticValidation.Range(
            GdiHandleCount,
            1_000_000,
            nameof(GdiHandleCount));
        DiagnosticValidation.Range(
            UserHandleCount,
            1_000_000,
            nameof(UserHandleCount));
        DiagnosticValidation.Range(
            ProcessHandleCount,
            1_000_000,
            nameof(ProcessHandleCount));
        this.WorkingSetBytes = WorkingSetBytes;
        this.PrivateMemoryBytes = PrivateMemoryBytes;
        this.CpuBasisPoints = CpuBasisPoints;
        this.GdiHandleCount = GdiHandleCount;
        this.UserHandleCount = UserHandleCount;
        this.ProcessHandleCount = ProcessHandleCount;
    }

    public long WorkingSetBytes { get; }

    public long PrivateMemoryBytes { get; }

    public int CpuBasisPoints { get; }

    public int GdiHandleCount { get; }

    public int UserHandleCount { get; }

    public int ProcessHandleCount { get; }

    public override string EventName => "resource.sample";
}

public sealed record ShutdownDiagnostic : LocalDiagnosticEvent
{
    /// <summary>
    /// Records the outcome of shutdown and how long the flush took, in microseconds.
    /// </summary>
    public ShutdownDiagnostic(
        DateTimeOffset TimestampUtc,
        DiagnosticSeverity Severity,
        Guid LaunchId,
        Guid SessionId,
        DiagnosticOutcome Outcome,
        long FlushMicroseconds) : base(
            TimestampUtc,
            Severity,
            LaunchId,
            SessionId)
    {
        DiagnosticValidation.Enum(
            Outcome,
            nameof(Outcome));
        DiagnosticValidation.Range(
            FlushMicroseconds,
            3_600_000_000,
            nameof(FlushMicroseconds));
        this.Outcome = Outcome;
        this.FlushMicroseconds = FlushMicroseconds;
    }

    public DiagnosticOutcome Outcome { get; }

    public long FlushMicroseconds { get; }

    public override string EventName => "shutdown";
}

public sealed record MilestoneDiagnostic : LocalDiagnosticEvent
{
    /// <summary>
    /// Uses its own milestone subsystem and milestone outcome enums, which are separate from the
    /// DiagnosticSubsystem and DiagnosticOutcome types that recovery and shutdown use.
    /// </summary>
    public MilestoneDiagnostic(
        DateTimeOffset TimestampUtc,
        DiagnosticSeverity Severity,
        Guid LaunchId,
        Guid SessionId,
        DiagnosticMilestoneKind Kind,
        long Generation,
        long QpcTimestamp,
        long QpcFrequency,
        long DurationMicroseconds,
        DiagnosticMilestoneSubsystem Subsystem,
        DiagnosticMilestoneOutcome Outcome) : base(
            TimestampUtc,
            Severity,
            LaunchId,
            SessionId)
    {
        DiagnosticValidation.Enum(
            Kind,
            nameof(Kind));
        // The generation is capped at one billion, like the queue drop count.
        DiagnosticValidation.Range(
            Generation,
            1_000_000_000,
            nameof(Generation));
        // QpcTimestamp has no upper bound. Only negative values are refused, so zero is accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(
            QpcTimestamp,
            nameof(QpcTimestamp));
        // The frequency must be strictly positive and no more than 10_000_000_000. Values of 0 and
        // -1 throw, 10_000_000_000 passes, and 10_000_000_001 throws. A zero frequency would leave
        // the tick count with no rate to convert it by. This check is written inline rather than
        // through DiagnosticValidation, and the exception it throws carries only the parameter
        // name.
        if (QpcFrequency is <= 0 or > 10_000_000_000)
        {
            throw new ArgumentOutOfRangeException(nameof(QpcFrequency));
        }

        DiagnosticValidation.Range(
            DurationMicroseconds,
            3_600_000_000,
            nameof(DurationMicroseconds));
        // The milestone subsystem and outcome are checked after the numeric fields, in the same
        // order as their parameters.
        DiagnosticValidation.Enum(
            Subsystem,
            nameof(Subsystem));
        DiagnosticValidation.Enum(
            Outcome,
            nameof(Outcome));
        this.Kind = Kind;
        this.Generation = Generation;
        this.QpcTimestamp = QpcTimestamp;
        this.QpcFrequency = QpcFrequency;
        this.DurationMicroseconds = DurationMicroseconds;
        this.Subsystem = Subsystem;
        this.Outcome = Outcome;
    }

    public DiagnosticMilestoneKind Kind { get; }

    public long Generation { get; }

    public long QpcTimestamp { get; }

    public long QpcFrequency { get; }

    public long DurationMicroseconds { get; }

    public DiagnosticMilestoneSubsystem Subsystem { get; }

    public DiagnosticMilestoneOutcome Outcome { get; }

    public override string EventName => "milestone";
}

/// <summary>
/// Per-activation event for the select→copy trigger path. Carries no
/// clipboard text, character counts, substrings, or PII.
/// </summary>
public sealed record SelectCopyDiagnostic : LocalDiagnosticEvent
{
    /// <summary>
    /// The parameters are camelCase, so nameof reports names such as "stage" when validation fails.
    /// The other records report PascalCase names instead.
    /// </summary>
    public SelectCopyDiagnostic(
        DateTimeOffset timestampUtc,
        DiagnosticSeverity severity,
        Guid launchId,
        Guid sessionId,
        SelectCopyDiagnosticStage stage,
        SelectCopyDiagnosticOutcome outcome,
        SelectCopyDiagnosticReadOutcome readOutcome) : base(timestampUtc, severity, launchId, sessionId)
    {
        // All three enum values are checked before any property is set, so the stage, outcome and
        // read outcome are each validated on their own.
        DiagnosticValidation.Enum(stage, nameof(stage));
        DiagnosticValidation.Enum(outcome, nameof(outcome));
        DiagnosticValidation.Enum(readOutcome, nameof(readOutcome));
        Stage = stage;
        Outcome = outcome;
        ReadOutcome = readOutcome;
    }

    public SelectCopyDiagnosticStage Stage { get; }
    public SelectCopyDiagnosticOutcome Outcome { get; }
    public SelectCopyDiagnosticReadOutcome ReadOutcome { get; }
    /// <summary>
    /// The fixed name distinguishes this per-activation event from the other event kinds in this
    /// file.
    /// </summary>
    public override string EventName => "select.copy";
}
