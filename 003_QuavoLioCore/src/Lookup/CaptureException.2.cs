namespace QuavoLio.Core.Lookup;

public sealed class CaptureException : Exception {
  public CaptureException(CaptureFailureKind kind, string message) : base(message) => Kind = kind;
  public CaptureFailureKind Kind { get; }
}
