namespace QuavoLio.Core.Diagnostics;

/// <summary>Represents one local startup measurement boundary.</summary>
public sealed record StartupDiagnostic : LocalDiagnosticEvent
{
    /// <summary>Creates a startup diagnostic.</summary>
    public StartupDiagnostic(DateTimeOffset TimestampUtc, DiagnosticSeverity Severity, Guid LaunchId, Guid SessionId, StartupStage Stage, StartupMode Mode, long StartupMicroseconds)
        : base(TimestampUtc, Severity, LaunchId, SessionId)
    {
        DiagnosticValidation.Enum(Stage, nameof(Stage));
        DiagnosticValidation.Enum(Mode, nameof(Mode));
        DiagnosticValidation.Range(StartupMicroseconds, 3_600_000_000L, nameof(StartupMicroseconds));
        this.Stage = Stage;
        this.Mode = Mode;
        this.StartupMicroseconds = StartupMicroseconds;
    }

    /// <summary>Gets the startup stage.</summary>
    public StartupStage Stage { get; }

    /// <summary>Gets the startup mode.</summary>
    public StartupMode Mode { get; }

    /// <summary>Gets the measured startup duration in microseconds.</summary>
    public long StartupMicroseconds { get; }

    /// <inheritdoc />
    public override string EventName => "startup";
}
