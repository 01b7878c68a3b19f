/*
 * Exception that carries a CaptureFailureKind alongside its message, exposed through Kind.
 */
namespace QuavoLio.Core.Lookup;

public sealed class CaptureException(CaptureFailureKind kind, string message) : Exception(message)
{
    public CaptureFailureKind Kind { get; } = kind;
}
