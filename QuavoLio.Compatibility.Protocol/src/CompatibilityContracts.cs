/*
 * Defines the wire contract between a controller and an agent process: pipe names built from a
 * session id and a nonce, a fixed little-endian frame header followed by a payload, a lock-guarded
 * session phase machine, and diagnostic events. CompatibilityFrameCodec turns a CompatibilityFrame
 * into bytes with Encode and back with Decode or ReadAsync. Both read paths share ParseHeader, and
 * every path runs ValidateFields, so an unknown operation, a zero request id or a non-positive
 * session id is rejected when writing and when reading. CompatibilitySessionState moves from Off
 * to Starting to On to Stopping and back to Off, and a failure can force it into a phase that no
 * Try method leaves.
 */
using System.Buffers.Binary;
using System.Diagnostics.Tracing;

namespace QuavoLio.Compatibility.Protocol;

public static class CompatibilityPipeNames
{
    public const string Control = @"QuavoLio.Compatibility.Control.v1";

    public static string AgentReady(int sessionId, string nonce)
    {
        // The nonce must be exactly 32 lowercase hex digits, so uppercase letters or any other
        // character are refused. Session 3 with a valid nonce therefore yields the name ending in
        // .v1.3 followed by a dot and the 32 digits.
        if (sessionId <= 0 || nonce.Length != 32 || nonce.Any(static character =>
                character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new CompatibilityProtocolException(
                "The Agent readiness identity is invalid.");
        }

        return $@"QuavoLio.Compatibility.Agent.Ready.v1.{sessionId}.{nonce}";
    }

    public static string Runtime(int sessionId, Guid endpointNonce)
    {
        // An empty Guid is refused. The N format writes the nonce as 32 hex digits without
        // hyphens, so both names end in the same kind of suffix.
        if (sessionId <= 0 || endpointNonce == Guid.Empty)
        {
            throw new CompatibilityProtocolException(
                "The runtime pipe identity is invalid.");
        }

        return $@"QuavoLio.Compatibility.Runtime.v1.{sessionId}.{
            endpointNonce:N}";
    }
}

public readonly record struct CompatibilityFrame(
    CompatibilityOperation Operation,
    uint RequestId,
    int SessionId,
    byte[] Payload);

public readonly record struct CompatibilityStatus(
    AdministratorCompatibilityState State,
    bool CanToggle,
    ushort ProtocolVersion,
    int AgentProcessId);

/// <summary>
/// Every change of Phase happens under gate, so two callers racing TryBeginStart cannot both
/// succeed. Only the caller that finds Off moves the session to Starting, and the other gets false.
/// </summary>
public sealed class CompatibilitySessionState
{
    private readonly object gate = new();

    public CompatibilitySessionPhase Phase { get; private set; }

    public int AgentProcessId { get; private set; }

    public bool TryBeginStart() =>
        TryTransition(CompatibilitySessionPhase.Off,
            CompatibilitySessionPhase.Starting);

    /// <summary>
    /// Records the agent's process id in the same locked step as the move to On. A zero or negative
    /// id leaves the session in Starting.
    /// </summary>
    public bool TryMarkReady(int processId)
    {
        lock (gate)
        {
            if (Phase != CompatibilitySessionPhase.Starting || processId <= 0)
            {
                return false;
            }

            AgentProcessId = processId;
            Phase = CompatibilitySessionPhase.On;
            return true;
        }
    }

    public bool TryBeginStop() =>
        TryTransition(CompatibilitySessionPhase.On,
            CompatibilitySessionPhase.Stopping);

    public bool TryMarkStopped()
    {
        lock (gate)
        {
            if (Phase != CompatibilitySessionPhase.Stopping)
            {
                return false;
            }

            // Clearing the id on the way back to Off keeps a stale agent process id from surviving
            // into the next start.
            AgentProcessId = 0;
            Phase = CompatibilitySessionPhase.Off;
            return true;
        }
    }

    public void MarkRepairRequired() =>
        MarkTerminal(CompatibilitySessionPhase.RepairRequired);

    public void MarkUnavailable() =>
        MarkTerminal(CompatibilitySessionPhase.Unavailable);

    /// <summary>
    /// Compare-and-set under the lock: the phase changes only if it still equals expected, and
    /// false tells the caller that another transition won.
    /// </summary>
    private bool TryTransition(CompatibilitySessionPhase expected,
        CompatibilitySessionPhase next)
    {
        lock (gate)
        {
            if (Phase != expected)
            {
                return false;
            }

            Phase = next;
            return true;
        }
    }

    /// <summary>
    /// Unlike the Try methods, this sets the phase whatever it was, so it can cut into any step.
    /// None of the Try methods expects RepairRequired or Unavailable, so the session stays in that
    /// phase afterwards.
    /// </summary>
    private void MarkTerminal(CompatibilitySessionPhase phase)
    {
        lock (gate)
        {
            AgentProcessId = 0;
            Phase = phase;
        }
    }
}

public sealed class CompatibilityProtocolException(string message)
    : Exception(message);

[EventSource(Name = @"LansaNor-QuavoLio-Compatibility")]
public sealed class CompatibilityDiagnosticEventSource : EventSource
{
    public static CompatibilityDiagnosticEventSource Log { get; } = new();

    private CompatibilityDiagnosticEventSource()
    {
    }

    /// <summary>
    /// Both enum arguments are narrowed to byte before WriteEvent, so each is logged as a one-byte
    /// value rather than as its enum name.
    /// </summary>
    [Event(1, Level = EventLevel.Informational)]
    public void Lifecycle(int sessionId,
        CompatibilityLifecycleTransition transition,
        CompatibilityFailureReason reason) =>
        WriteEvent(1, sessionId, (byte)transition, (byte)reason);

    [Event(2, Level = EventLevel.Informational)]
    public void RuntimeHealth(int sessionId, ushort protocolRevision,
        uint capabilityMask, long ownershipEpoch, bool ownershipCommitted) =>
        WriteEvent(2, sessionId, protocolRevision, capabilityMask,
            ownershipEpoch, ownershipCommitted);
}

public static class CompatibilityFrameCodec
{
    private static ReadOnlySpan<byte> Magic => @"HTCP"u8;

    /// <summary>
    /// Header layout, all little-endian: magic in bytes 0 to 3, Version at 4, operation at 6,
    /// payload length at 8, request id at 12 and session id at 16. The payload follows at
    /// HeaderSize.
    /// </summary>
    public static byte[] Encode(CompatibilityFrame frame)
    {
        ValidateFields(frame.Operation, frame.RequestId, frame.SessionId,
            frame.Payload.Length);
        var bytes = new byte[CompatibilityProtocol.HeaderSize + frame.Payload.Length];
        Magic.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16LittleEndian(
            bytes.AsSpan(4, sizeof(ushort)), CompatibilityProtocol.Version);
        BinaryPrimitives.WriteUInt16LittleEndian(
            bytes.AsSpan(6, sizeof(ushort)), (ushort)frame.Operation);
        BinaryPrimitives.WriteUInt32LittleEndian(
            bytes.AsSpan(8, sizeof(uint)), (uint)frame.Payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(
            bytes.AsSpan(12, sizeof(uint)), frame.RequestId);
        BinaryPrimitives.WriteInt32LittleEndian(
            bytes.AsSpan(16, sizeof(int)), frame.SessionId);
        frame.Payload.CopyTo(bytes, CompatibilityProtocol.HeaderSize);
        return bytes;
    }

    /// <summary>
    /// Expects exactly one whole frame. Too few bytes for a header, or any bytes beyond the
    /// declared payload, throw. A header declaring 5 payload bytes needs exactly HeaderSize + 5
    /// input bytes.
    /// </summary>
    public static CompatibilityFrame Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < CompatibilityProtocol.HeaderSize)
        {
            throw new CompatibilityProtocolException(
                "The compatibility frame is truncated.");
        }

        var header = ParseHeader(bytes[..CompatibilityProtocol.HeaderSize]);
        if (bytes.Length != CompatibilityProtocol.HeaderSize + header.PayloadLength)
        {
            throw new CompatibilityProtocolException(
                "The compatibility frame length is invalid.");
        }

        return new CompatibilityFrame(header.Operation, header.RequestId,
            header.SessionId,
            bytes[CompatibilityProtocol.HeaderSize..].ToArray());
    }

    /// <summary>
    /// The header is read and validated first, so the payload buffer is sized only from a length
    /// that ParseHeader has already capped at MaximumPayloadSize.
    /// </summary>
    public static async ValueTask<CompatibilityFrame> ReadAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var headerBytes = new byte[CompatibilityProtocol.HeaderSize];
        await ReadExactlyAsync(stream, headerBytes, cancellationToken)
            .ConfigureAwait(false);
        var header = ParseHeader(headerBytes);
        var payload = new byte[header.PayloadLength];
        await ReadExactlyAsync(stream, payload, cancellationToken)
            .ConfigureAwait(false);
        return new CompatibilityFrame(header.Operation, header.RequestId,
            header.SessionId, payload);
    }

    private static ParsedHeader ParseHeader(ReadOnlySpan<byte> header)
    {
        // The magic and the version are checked before any field is read, so data from a different
        // protocol or revision fails with a specific message.
        if (!header[..Magic.Length].SequenceEqual(Magic))
        {
            throw new CompatibilityProtocolException(
                "The compatibility frame magic is invalid.");
        }

        if (BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(4, 2)) != CompatibilityProtocol.Version)
        {
            throw new CompatibilityProtocolException(
                "The compatibility protocol version is unsupported.");
        }

        var operation = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(6, 2));
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(8, 4));
        var request = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12, 4));
        var session = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(16, 4));
        // The uint length is capped here, before the checked casts to int below. Because the
        // maximum is an int constant, those casts cannot overflow once this test passes.
        if (length > CompatibilityProtocol.MaximumPayloadSize)
        {
            throw new CompatibilityProtocolException(
                "The compatibility frame is too large.");
        }

        ValidateFields((CompatibilityOperation)operation, request, session,
            checked((int)length));
        return new ParsedHeader((CompatibilityOperation)operation, request,
            session, checked((int)length));
    }

    private static void ValidateFields(CompatibilityOperation operation,
        uint requestId, int sessionId, int payloadLength)
    {
        // The ushort from the wire is cast to the enum without any range test, so this call is
        // what rejects operation numbers that no member defines.
        if (!Enum.IsDefined(operation))
        {
            throw new CompatibilityProtocolException(
                "The compatibility operation is unsupported.");
        }

        // Zero is never a valid request id and the session id must be positive, matching the rules
        // used for pipe names.
        if (requestId == 0 || sessionId <= 0)
        {
            throw new CompatibilityProtocolException(
                "The compatibility request identity is invalid.");
        }

        if (payloadLength is < 0 or > CompatibilityProtocol.MaximumPayloadSize)
        {
            throw new CompatibilityProtocolException(
                "The compatibility payload length is invalid.");
        }
    }

    private static async ValueTask ReadExactlyAsync(Stream stream,
        Memory<byte> destination, CancellationToken cancellationToken)
    {
        var offset = 0;
        // Stream.ReadAsync may return fewer bytes than asked for, so the loop continues from
        // offset. A zero return means the stream ended mid-frame, and that is reported as a
        // protocol error.
        while (offset < destination.Length)
        {
            var read = await stream.ReadAsync(
                destination[offset..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new CompatibilityProtocolException(
                    "The compatibility frame ended early.");
            }

            offset += read;
        }
    }

    private readonly record struct ParsedHeader(
        CompatibilityOperation Operation, uint RequestId, int SessionId,
        int PayloadLength);
}
