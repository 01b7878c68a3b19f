namespace QuavoLio.Core.Diagnostics;

/// <summary>Base type for closed local diagnostic events.</summary>
public abstract record LocalDiagnosticEvent
{
    /// <summary>Creates record with a UTC timestamp and launch identity.</summary>
    private protected LocalDiagnosticEvent(DateTimeOffset TimestampUtc, DiagnosticSeverity Severity, Guid LaunchId, Guid SessionId)
    {
        DiagnosticValidation.Enum(Severity, nameof(Severity));
        if (TimestampUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Diagnostic timestamps must use UTC.", nameof(TimestampUtc));
        }
        if (LaunchId == Guid.Empty)
        {
            throw new ArgumentException("The launch ID must not be empty.", nameof(LaunchId));
        }
        if (SessionId == Guid.Empty)
        {
            throw new ArgumentException("The session ID must not be empty.", nameof(SessionId));
        }
        this.TimestampUtc = TimestampUtc;
        this.Severity = Severity;
        this.LaunchId = LaunchId;
        this.SessionId = SessionId;
    }

    /// <summary>Gets the UTC timestamp of the event.</summary>
    public DateTimeOffset TimestampUtc { get; }

    /// <summary>Gets the event severity.</summary>
    public DiagnosticSeverity Severity { get; }

    /// <summary>Gets the launch identity.</summary>
    public Guid LaunchId { get; }

    /// <summary>Gets the session identity.</summary>
    public Guid SessionId { get; }

    /// <summary>Gets the diagnostics schema-qualified event name.</summary>
    public abstract string EventName { get; }
}
