/*
 * Converts runtime frames to and from a fixed header followed by the payload. Integers are
 * little-endian: 4-byte magic, 2-byte version, 2-byte operation, 4-byte payload length, 4-byte
 * sequence, 4-byte session id and 4-byte flags. A 16-byte big-endian generation starts at offset
 * 24. Encode, Decode and ReadAsync all pass through ValidateFields, so a frame that would be
 * refused on decoding is also refused on encoding. ReadAsync allocates the payload only after the
 * header has passed its checks.
 */
using System.Buffers.Binary;

namespace QuavoLio.Compatibility.Protocol;

public readonly record struct RuntimeTriggerSnapshot(int PointerX, int PointerY, long MonitorHandle, uint Dpi, long TriggerQpc, long QpcFrequency);
public readonly record struct RuntimePronunciationState(RuntimePronunciationStatus Status, bool Available, bool Retryable);
public sealed record RuntimeCaptureChunk(int Offset, byte[] Bytes);
public sealed record RuntimeCaptureComplete(int TotalLength, byte[] Sha256);

public static class RuntimeFrameCodec
{
    /// <summary>
    /// ParseHeader rejects any frame whose first four bytes differ from these.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "HTRP"u8;

    public static byte[] Encode(RuntimeFrame frame)
    {
        // The payload must not be null. An empty array is allowed and gives a header-only frame.
        ArgumentNullException.ThrowIfNull(frame.Payload);
        ValidateFields(
            frame.Operation,
            frame.Sequence,
            frame.SessionId,
            frame.Flags,
            frame.Generation,
            frame.Payload.Length);
        // For example, a 10-byte payload gives an array of HeaderSize + 10 bytes, with the payload
        // copied right after the header.
        var bytes = new byte[RuntimeProtocol.HeaderSize + frame.Payload.Length];
        Magic.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4, 2), RuntimeProtocol.Version);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(6, 2), (ushort)frame.Operation);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8, 4), (uint)frame.Payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12, 4), frame.Sequence);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16, 4), frame.SessionId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(20, 4), (uint)frame.Flags);
        // Writing the Guid big-endian keeps the wire order independent of Guid's in-memory byte
        // layout. ParseHeader reads it back the same way.
        if (!frame.Generation.TryWriteBytes(bytes.AsSpan(24, 16), bigEndian: true, out var written) || written != 16)
        {
            throw new CompatibilityProtocolException("The runtime generation could not be encoded.");
        }
        frame.Payload.CopyTo(bytes, RuntimeProtocol.HeaderSize);
        return bytes;
    }

    public static RuntimeFrame Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < RuntimeProtocol.HeaderSize)
        {
            throw new CompatibilityProtocolException("The runtime frame is truncated.");
        }
        var header = ParseHeader(bytes[..RuntimeProtocol.HeaderSize]);
        // Decode needs exactly one whole frame, so extra bytes after the declared payload are an
        // error. ReadAsync, by contrast, stops reading after the payload.
        if (bytes.Length != RuntimeProtocol.HeaderSize + header.PayloadLength)
        {
            throw new CompatibilityProtocolException("The runtime frame length is invalid.");
        }
        return header.ToFrame(bytes[RuntimeProtocol.HeaderSize..].ToArray());
    }

    public static async ValueTask<RuntimeFrame> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var headerBytes = new byte[RuntimeProtocol.HeaderSize];
        // The header comes first, so no payload buffer is allocated until magic, version and the
        // size cap have been checked.
        await ReadExactlyAsync(stream, headerBytes, cancellationToken).ConfigureAwait(false);
        var header = ParseHeader(headerBytes);
        var payload = new byte[header.PayloadLength];
        await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        return header.ToFrame(payload);
    }

    private static ParsedHeader ParseHeader(ReadOnlySpan<byte> header)
    {
        if (!header[..4].SequenceEqual(Magic))
        {
            throw new CompatibilityProtocolException("The runtime frame magic is invalid.");
        }
        if (BinaryPrimitives.ReadUInt16LittleEndian(header[4..6]) != RuntimeProtocol.Version)
        {
            throw new CompatibilityProtocolException("The runtime protocol version is unsupported.");
        }
        // The cast accepts any 16-bit value; ValidateFields then rejects operations that are not
        // defined.
        var operation = (RuntimeOperation)BinaryPrimitives.ReadUInt16LittleEndian(header[6..8]);
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(header[8..12]);
        // The cap is applied before the length is used to size the payload buffer.
        if (payloadLength > RuntimeProtocol.MaximumPayloadSize)
        {
            throw new CompatibilityProtocolException("The runtime frame is too large.");
        }
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(header[12..16]);
        var sessionId = BinaryPrimitives.ReadInt32LittleEndian(header[16..20]);
        var flags = (RuntimeFlags)BinaryPrimitives.ReadUInt32LittleEndian(header[20..24]);
        var generation = new Guid(header[24..40], bigEndian: true);
        ValidateFields(
            operation,
            sequence,
            sessionId,
            flags,
            generation,
            checked((int)payloadLength));
        return new ParsedHeader(
            operation,
            sequence,
            sessionId,
            flags,
            generation,
            checked((int)payloadLength));
    }

    private static void ValidateFields(
        RuntimeOperation operation,
        uint sequence,
        int sessionId,
        RuntimeFlags flags,
        Guid generation,
        int payloadLength)
    {
        if (!Enum.IsDefined(operation))
        {
            throw new CompatibilityProtocolException("The runtime operation is unsupported.");
        }
        // A frame must carry a nonzero sequence and a positive session id.
        if (sequence == 0 || sessionId <= 0)
        {
            throw new CompatibilityProtocolException("The runtime frame identity is invalid.");
        }
        // Any set flag bit is refused.
        if (flags != 0)
        {
            throw new CompatibilityProtocolException("The runtime frame flags are unsupported.");
        }
        if (payloadLength is < 0 or > RuntimeProtocol.MaximumPayloadSize)
        {
            throw new CompatibilityProtocolException("The runtime payload length is invalid.");
        }
        // The listed operations must carry Guid.Empty as their generation, and every other
        // operation a non-empty one. For example, CopyResult with a new Guid fails, and an
        // unlisted operation with Guid.Empty fails.
        var generationScoped = operation is not (RuntimeOperation.AgentReady or RuntimeOperation.OwnershipPrepared
            or RuntimeOperation.OwnershipYielded or RuntimeOperation.OwnershipCommit or RuntimeOperation.OwnershipCommitted
            or RuntimeOperation.CopyRequest or RuntimeOperation.CopyResult or RuntimeOperation.OverlaySet
            or RuntimeOperation.OverlayClear or RuntimeOperation.ShortcutTarget);
        // Equality here means the rule is broken: either a scoped operation has an empty
        // generation or an unscoped one has a value.
        if (generationScoped == (generation == Guid.Empty))
        {
            throw new CompatibilityProtocolException("The runtime generation scope is invalid.");
        }
    }

    /// <summary>
    /// A stream read may return fewer bytes than requested, so this loops until the buffer is full.
    /// A read of 0 means the stream ended and becomes a protocol exception, which the pipe server
    /// treats as a disconnect.
    /// </summary>
    private static async ValueTask ReadExactlyAsync(Stream stream, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < destination.Length)
        {
            var read = await stream.ReadAsync(destination[offset..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new CompatibilityProtocolException("The runtime frame ended early.");
            }
            offset += read;
        }
    }

    /// <summary>
    /// Holds the validated header fields until the payload has been read and the frame can be
    /// built.
    /// </summary>
    private readonly record struct ParsedHeader(
        RuntimeOperation Operation,
        uint Sequence,
        int SessionId,
        RuntimeFlags Flags,
        Guid Generation,
        int PayloadLength)
    {
        public RuntimeFrame ToFrame(byte[] payload)
        {
            return new RuntimeFrame(Operation, Sequence, SessionId, Flags, Generation, payload);
        }
    }
}
