namespace QuavoLio.Core.Diagnostics;

/// <summary>Represents the terminal outcome of one local lookup generation.</summary>
public sealed record LookupOutcomeDiagnostic : LocalDiagnosticEvent
{
    /// <summary>Creates a terminal lookup outcome diagnostic.</summary>
    public LookupOutcomeDiagnostic(DateTimeOffset TimestampUtc, DiagnosticSeverity Severity, Guid LaunchId, Guid SessionId, long Generation, DiagnosticOutcome Outcome, DiagnosticErrorCategory ErrorCategory, long DurationMicroseconds)
        : base(TimestampUtc, Severity, LaunchId, SessionId)
    {
        DiagnosticValidation.Range(Generation, 1_000_000_000L, nameof(Generation));
        DiagnosticValidation.Enum(Outcome, nameof(Outcome));
        DiagnosticValidation.Enum(ErrorCategory, nameof(ErrorCategory));
        DiagnosticValidation.Range(DurationMicroseconds, 3_600_000_000L, nameof(DurationMicroseconds));
        this.Generation = Generation;
        this.Outcome = Outcome;
        this.ErrorCategory = ErrorCategory;
        this.DurationMicroseconds = DurationMicroseconds;
    }

    /// <summary>Gets the lookup generation.</summary>
    public long Generation { get; }

    /// <summary>Gets the lookup outcome.</summary>
    public DiagnosticOutcome Outcome { get; }

    /// <summary>Gets the error category.</summary>
    public DiagnosticErrorCategory ErrorCategory { get; }

    /// <summary>Gets the lookup duration in microseconds.</summary>
    public long DurationMicroseconds { get; }

    /// <inheritdoc />
    public override string EventName => "lookup.outcome";
}
