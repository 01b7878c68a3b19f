namespace QuavoLio.Core.Diagnostics;

/// <summary>Represents one bounded lookup timing milestone.</summary>
public sealed record LookupTimingDiagnostic : LocalDiagnosticEvent
{
    /// <summary>Creates a timing diagnostic from already measured durations.</summary>
    public LookupTimingDiagnostic(DateTimeOffset TimestampUtc, DiagnosticSeverity Severity, Guid LaunchId, Guid SessionId, long Generation, CaptureProviderKind Provider, int DpiBucket, long CaptureMicroseconds, long FirstTokenMicroseconds, long CompletionMicroseconds)
        : base(TimestampUtc, Severity, LaunchId, SessionId)
    {
        DiagnosticValidation.Range(Generation, 1_000_000_000L, nameof(Generation));
        DiagnosticValidation.Enum(Provider, nameof(Provider));
        DiagnosticValidation.Range(DpiBucket, 800L, nameof(DpiBucket));
        DiagnosticValidation.Range(CaptureMicroseconds, 3_600_000_000L, nameof(CaptureMicroseconds));
        DiagnosticValidation.Range(FirstTokenMicroseconds, 3_600_000_000L, nameof(FirstTokenMicroseconds));
        DiagnosticValidation.Range(CompletionMicroseconds, 3_600_000_000L, nameof(CompletionMicroseconds));
        this.Generation = Generation;
        this.Provider = Provider;
        this.DpiBucket = DpiBucket;
        this.CaptureMicroseconds = CaptureMicroseconds;
        this.FirstTokenMicroseconds = FirstTokenMicroseconds;
        this.CompletionMicroseconds = CompletionMicroseconds;
    }

    /// <summary>Gets the lookup generation.</summary>
    public long Generation { get; }

    /// <summary>Gets the capture provider.</summary>
    public CaptureProviderKind Provider { get; }

    /// <summary>Gets the DPI bucket.</summary>
    public int DpiBucket { get; }

    /// <summary>Gets the capture duration in microseconds.</summary>
    public long CaptureMicroseconds { get; }

    /// <summary>Gets the time to the first token in microseconds.</summary>
    public long FirstTokenMicroseconds { get; }

    /// <summary>Gets the time to completion in microseconds.</summary>
    public long CompletionMicroseconds { get; }

    /// <inheritdoc />
    public override string EventName => "lookup.timing";
}
