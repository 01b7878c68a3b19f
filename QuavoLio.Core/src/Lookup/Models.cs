/*
 * Immutable records for a screen lookup: a LookupRequest pairs a trigger context with a
 * CaptureResult (PNG bytes, size, hotspot and stage timings), and a SelectedUnit places chosen
 * text inside a BoundingBox with a confidence.
 */
using System;

namespace QuavoLio.Core.Lookup;

public sealed record CaptureResult(
    Memory<byte> PngBytes,
    int Width,
    int Height,
    int HotspotX,
    int HotspotY,
    string Provider,
    uint Rotation,
    string ColorMode,
    long CaptureMicroseconds,
    long NormalizeMicroseconds,
    long EncodeMicroseconds)
{
    public string MonitorId { get; init; } = string.Empty;
    /// <summary>
    /// When the init setters are skipped, Dpi stays 96 and MonitorId stays empty rather than null.
    /// </summary>
    public uint Dpi { get; init; } = 96;
}

public sealed record LookupRequest(
    LookupTriggerContext Context,
    CaptureResult Capture);

public sealed record BoundingBox(double X, double Y, double Width, double Height);

public sealed record SelectedUnit(
    string Text,
    string AnchorText,
    string TargetLang,
    BoundingBox BoundingBox,
    double Confidence);
