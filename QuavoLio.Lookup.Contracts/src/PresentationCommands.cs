/*
 * Geometry value types, plus a request describing a card interaction tagged with its visual
 * generation and DPI.
 */
namespace QuavoLio.Lookup.Contracts;

public readonly record struct PresentationPoint(double X, double Y);
public readonly record struct PresentationRect(double Left, double Top, double Width, double Height);

public sealed record PresentationInteractionRequest(
    PresentationInteractionKind Kind,
    long VisualGeneration,
    PresentationRect Bounds,
    uint Dpi,
    PresentationOverlaySide Side);
