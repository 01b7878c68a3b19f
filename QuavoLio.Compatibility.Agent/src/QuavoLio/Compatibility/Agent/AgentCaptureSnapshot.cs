namespace QuavoLio.Compatibility.Agent;

/// <summary>One ready-to-send capture taken by the interactive Agent.</summary>
/// <remarks>The Agent exposes exactly one owned managed byte array to the sender.
/// Rotation is limited to 0/90/180/270.</remarks>
internal sealed record AgentCaptureSnapshot(byte[] PngBytes, int Width, int Height, int HotspotX,
    int HotspotY, uint Dpi, Protocol.RuntimeCaptureProvider Provider, ushort Rotation,
    long CaptureMicroseconds, long NormalizeMicroseconds, long EncodeMicroseconds);

/// <summary>Either a sendable private snapshot or a sanitized failure.</summary>
internal readonly record struct AgentCaptureOutcome(AgentCaptureSnapshot? Capture, Protocol.RuntimeFailureCategory Failure)
{
    /// <summary>Indicates that <see cref="Capture"/> is present and ready to send.</summary>
    public bool Succeeded => Capture is not null;
}
