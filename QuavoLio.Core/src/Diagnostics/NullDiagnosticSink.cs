/*
 * A single shared diagnostic sink, reachable only through Instance, whose Write discards every
 * event.
 */
namespace QuavoLio.Core.Diagnostics;

public sealed class NullDiagnosticSink : IDiagnosticSink
{
    private NullDiagnosticSink()
    {
    }

    public static NullDiagnosticSink Instance { get; } = new();

    public void Write(LocalDiagnosticEvent value)
    {
    }
}
