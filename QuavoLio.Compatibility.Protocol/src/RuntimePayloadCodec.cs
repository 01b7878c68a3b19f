/*
 * Converts runtime protocol messages to and from fixed-layout, little-endian byte payloads, with
 * one public Encode/Decode pair per message kind. Encoders check the input record, allocate an
 * array of the message's exact size and write each field at a fixed offset. Decoders first check
 * the payload length and any flag bytes, then rebuild the record and run the same checks the
 * encoder uses, so values the encoder would refuse are also refused on read. Several decoders call
 * their own encoder only for its checks and discard the bytes it returns. Every rejection is
 * raised as CompatibilityProtocolException; the only shared state is immutable constants.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace QuavoLio.Compatibility.Protocol;


public static class RuntimePayloadCodec
{
    /// <summary>
    /// No byte-order mark is emitted, and invalid data throws: GetString raises
    /// DecoderFallbackException on malformed bytes, and GetByteCount/GetBytes throw on unpaired
    /// surrogates instead of writing replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Each size is the sum of its field widths. For example, capture-begin is five 4-byte ints, a
    /// 4-byte DPI, a 1-byte provider, a 2-byte rotation, one zero pad byte at 27, three 8-byte
    /// timings and two 4-byte pointer ints: 20+4+1+2+1+24+8 = 60.
    /// </summary>
    private const int CaptureBeginSize = 60;
    private const int CaptureCompleteSize = 36;
    private const int TriggerSnapshotSize = 36;
    private const int OwnershipPrepareSize = 34;
    private const int RegionGestureSize = 25;
    private const int CopyRequestSize = 12;
    private const int OverlayStateSize = 29;
    private const int OwnershipEpochSize = 8;
    private const int PronunciationStateSize = 3;

    public static byte[] EncodeShortcutTarget(long window)
    {
        // The accepted range is -1 and upward; the decoder applies the same lower bound.
        if (window < -1) throw new CompatibilityProtocolException("Invalid shortcut target.");
        var output = new byte[8];
        // The value is written as 8 little-endian bytes. EncodeOwnershipPrepare copies this array
        // into its own payload at offset 26.
        BinaryPrimitives.WriteInt64LittleEndian(output, window);
        return output;
    }

    public static long DecodeShortcutTarget(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 8) throw new CompatibilityProtocolException("Invalid shortcut target.");
        var value = BinaryPrimitives.ReadInt64LittleEndian(payload);
        if (value < -1) throw new CompatibilityProtocolException("Invalid shortcut target.");
        return value;
    }

    public static byte[] EncodeFieldDelta(RuntimeFieldDelta delta)
    {
        // The enum value may have been cast from an arbitrary integer, so it is checked against
        // the declared members before it is narrowed to one byte.
        if (!Enum.IsDefined(delta.Field))
        {
            throw new CompatibilityProtocolException("The runtime text field is invalid.");
        }

        ArgumentNullException.ThrowIfNull(delta.Delta);
        // The content check runs before the size check, so disallowed text is rejected even when
        // it is also too long.
        ValidateProtectedText(delta.Delta);
        // The limit applies to encoded bytes, not characters. For example, "é" is one char but two
        // UTF-8 bytes.
        var byteCount = StrictUtf8.GetByteCount(delta.Delta);
        if (byteCount > RuntimeProtocol.MaximumTextFieldBytes)
        {
            throw new CompatibilityProtocolException("The runtime text field is too large.");
        }

        // The layout is a field byte, a 2-byte length and then the text bytes. For example, "hi"
        // produces 5 bytes: field, 02 00, 'h', 'i'.
        var output = new byte[3 + byteCount];
        output[0] = (byte)delta.Field;
        // The checked cast throws OverflowException instead of silently truncating if byteCount
        // ever exceeds 65,535.
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(1, 2), checked((ushort)byteCount));
        StrictUtf8.GetBytes(delta.Delta.AsSpan(), output.AsSpan(3));
        return output;
    }

    public static RuntimeFieldDelta DecodeFieldDelta(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 3)
        {
            throw new CompatibilityProtocolException("The runtime field delta is truncated.");
        }

        var field = (RuntimeTextField)payload[0];
        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(1, 2));
        // The length must match exactly, so trailing bytes are rejected as well as short reads.
        // The enum check catches field bytes with no matching member.
        if (!Enum.IsDefined(field) || length > RuntimeProtocol.MaximumTextFieldBytes || payload.Length != 3 + length)
        {
            throw new CompatibilityProtocolException("The runtime field delta is invalid.");
        }

        try
        {
            // Strict decoding throws DecoderFallbackException on malformed UTF-8, which is
            // translated below. A CompatibilityProtocolException from ValidateProtectedText is not
            // caught here and propagates unchanged.
            var decoded = StrictUtf8.GetString(payload[3..]);
            ValidateProtectedText(decoded);
            return new RuntimeFieldDelta(field, decoded);
        }
        catch (DecoderFallbackException)
        {
            throw new CompatibilityProtocolException("The runtime field delta is not valid UTF-8.");
        }
    }

    public static byte[] EncodeCaptureBegin(RuntimeCaptureBegin begin)
    {
        // Validation runs before allocation, so a rejected record never produces partial output.
        ValidateCaptureBegin(begin);
        var output = new byte[CaptureBeginSize];
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(0, 4), begin.TotalLength);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(4, 4), begin.Width);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(8, 4), begin.Height);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(12, 4), begin.HotspotX);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(16, 4), begin.HotspotY);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(20, 4), begin.Dpi);
        // Byte 27 is skipped and stays zero from array initialisation; the decoder requires it to
        // be zero.
        output[24] = (byte)begin.Provider;
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(25, 2), begin.Rotation);
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(28, 8), begin.CaptureMicroseconds);
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(36, 8), begin.NormalizeMicroseconds);
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(44, 8), begin.EncodeMicroseconds);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(52, 4), begin.PointerX);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(56, 4), begin.PointerY);
        return output;
    }

    public static RuntimeCaptureBegin DecodeCaptureBegin(ReadOnlySpan<byte> payload)
    {
        // The zero pad byte is checked here because the record has no field for it.
        if (payload.Length != CaptureBeginSize || payload[27] != 0)
        {
            throw new CompatibilityProtocolException("The runtime capture metadata is invalid.");
        }

        var begin = new RuntimeCaptureBegin(
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(4, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(12, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(16, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(20, 4)),
            (RuntimeCaptureProvider)payload[24],
            BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(25, 2)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(28, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(36, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(44, 8)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(52, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(56, 4)));
        // The checks run on the assembled record, so undefined provider bytes, bad rotations and
        // out-of-image hotspots read from the wire are rejected like on encode.
        ValidateCaptureBegin(begin);
        return begin;
    }

    public static byte[] EncodeCaptureChunk(RuntimeCaptureChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        ArgumentNullException.ThrowIfNull(chunk.Bytes);
        // The encoder caps chunk data at this many bytes, so an encoded chunk is at most 65,496
        // bytes including its 4-byte offset.
        const int maxChunkBytes = 65_492;
        // Empty chunks are refused, as are negative offsets.
        if (chunk.Offset < 0 || chunk.Bytes.Length == 0 || chunk.Bytes.Length > maxChunkBytes)
        {
            throw new CompatibilityProtocolException("The runtime capture chunk is invalid.");
        }

        var output = new byte[4 + chunk.Bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(output, chunk.Offset);
        chunk.Bytes.CopyTo(output, 4);
        return output;
    }

    public static RuntimeCaptureChunk DecodeCaptureChunk(ReadOnlySpan<byte> payload)
    {
        // The decoder needs at least one data byte after the 4-byte offset. It bounds the total
        // length by RuntimeProtocol.MaximumPayloadSize rather than by the encoder's chunk limit.
        if (payload.Length <= 4 || payload.Length > RuntimeProtocol.MaximumPayloadSize)
        {
            throw new CompatibilityProtocolException("The runtime capture chunk is invalid.");
        }

        var offset = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(0, 4));
        if (offset < 0)
        {
            throw new CompatibilityProtocolException("The runtime capture chunk offset is invalid.");
        }

        // ToArray copies the data bytes, so the returned chunk does not refer to the caller's
        // buffer.
        return new RuntimeCaptureChunk(offset, payload[4..].ToArray());
    }

    public static byte[] EncodeCaptureComplete(RuntimeCaptureComplete complete)
    {
        ArgumentNullException.ThrowIfNull(complete);
        // The hash is null-checked before validation because ValidateCaptureComplete reads its
        // Length.
        ArgumentNullException.ThrowIfNull(complete.Sha256);
        ValidateCaptureComplete(complete);
        var output = new byte[CaptureCompleteSize];
        BinaryPrimitives.WriteInt32LittleEndian(output, complete.TotalLength);
        // Validation has already required exactly 32 hash bytes, so they fill offsets 4 through
        // 35.
        complete.Sha256.CopyTo(output, 4);
        return output;
    }

    public static RuntimeCaptureComplete DecodeCaptureComplete(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != CaptureCompleteSize)
        {
            throw new CompatibilityProtocolException("The runtime capture completion is invalid.");
        }

        // The length check above guarantees that the slice after the 4-byte length is exactly 32
        // bytes, which the validation then requires.
        var complete = new RuntimeCaptureComplete(
            BinaryPrimitives.ReadInt32LittleEndian(payload[..4]),
            payload[4..].ToArray());
        ValidateCaptureComplete(complete);
        return complete;
    }

    public static byte[] EncodeTriggerSnapshot(RuntimeTriggerSnapshot snapshot)
    {
        // Layout: pointer X and Y (4 bytes each), monitor handle (8), DPI (4), trigger counter
        // (8), frequency (8), for 36 bytes.
        ValidateTriggerSnapshot(snapshot);
        var output = new byte[TriggerSnapshotSize];
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(0, 4), snapshot.PointerX);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(4, 4), snapshot.PointerY);
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(8, 8), snapshot.MonitorHandle);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(16, 4), snapshot.Dpi);
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(20, 8), snapshot.TriggerQpc);
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(28, 8), snapshot.QpcFrequency);
        return output;
    }

    public static RuntimeTriggerSnapshot DecodeTriggerSnapshot(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != TriggerSnapshotSize)
        {
            throw new CompatibilityProtocolException("The runtime trigger snapshot is invalid.");
        }

        var snapshot = new RuntimeTriggerSnapshot(
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(0, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(4, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(8, 8)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(16, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(20, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(28, 8)));
        // The decoded snapshot goes through the same range checks as on encode.
        ValidateTriggerSnapshot(snapshot);
        return snapshot;
    }

    public static byte[] EncodeFailure(RuntimeFailureCategory category)
    {
        if (!Enum.IsDefined(category))
        {
            throw new CompatibilityProtocolException("The runtime failure category is invalid.");
        }

        // A failure is the category's single byte, so only categories whose values fit in a byte
        // round-trip.
        return [(byte)category];
    }

    public static RuntimeFailureCategory DecodeFailure(ReadOnlySpan<byte> payload)
    {
        // The length must be exactly 1, and the byte must name a defined category.
        if (payload.Length != 1 || !Enum.IsDefined((RuntimeFailureCategory)payload[0]))
        {
            throw new CompatibilityProtocolException("The runtime failure category is invalid.");
        }

        return (RuntimeFailureCategory)payload[0];
    }

    public static byte[] EncodePronunciationState(RuntimePronunciationState state)
    {
        ValidatePronunciationState(state);
        // The status byte is followed by two flag bytes, each 0 or 1.
        return [(byte)state.Status, (byte)(state.Available ? 1 : 0), (byte)(state.Retryable ? 1 : 0)];
    }

    public static RuntimePronunciationState DecodePronunciationState(ReadOnlySpan<byte> payload)
    {
        // The flag bytes must be exactly 0 or 1, so a 2 is rejected instead of being read as true.
        // The status byte is checked later by ValidatePronunciationState.
        if (payload.Length != PronunciationStateSize || payload[1] > 1 || payload[2] > 1)
        {
            throw new CompatibilityProtocolException("The runtime pronunciation state is invalid.");
        }

        var state = new RuntimePronunciationState(
            (RuntimePronunciationStatus)payload[0],
            payload[1] == 1,
            payload[2] == 1);
        // The status checks and the combined rules (Ready needs Available, Retryable needs Error)
        // apply to decoded values too.
        ValidatePronunciationState(state);
        return state;
    }

    public static byte[] EncodeOwnershipPrepare(RuntimeOwnershipPrepare prepare)
    {
        // The primary shortcut and the effective region shortcut are each checked together with
        // the epoch.
        ValidateOwnership(prepare.Epoch, prepare.Shortcut);
        ValidateOwnership(prepare.Epoch, prepare.EffectiveRegionShortcut);

        var output = new byte[OwnershipPrepareSize];
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(0, 8), prepare.Epoch);
        output[8] = (byte)prepare.Kind;
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(9, 4), prepare.ScanCode);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(13, 4), prepare.Modifiers);
        // The region binding is always written at offsets 17–25, even when it matches the primary
        // one.
        var secondary = prepare.EffectiveRegionShortcut;
        output[17] = (byte)secondary.Kind;
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(18, 4), secondary.ScanCode);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(22, 4), secondary.Modifiers);
        // EncodeShortcutTarget rejects values below -1 and writes its 8 bytes at offsets 26–33.
        EncodeShortcutTarget(prepare.ShortcutTarget).CopyTo(output.AsSpan(26));
        return output;
    }

    public static RuntimeOwnershipPrepare DecodeOwnershipPrepare(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != OwnershipPrepareSize)
        {
            throw new CompatibilityProtocolException("The runtime ownership preparation is invalid.");
        }

        var shortcut = new RuntimeShortcutBinding(
            (RuntimeShortcutKind)payload[8],
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(9, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(13, 4)));
        var secondary = new RuntimeShortcutBinding(
            (RuntimeShortcutKind)payload[17],
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(18, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(22, 4)));
        // When both bindings read back equal, the secondary is passed as null, so the decoded
        // record carries no separate region binding.
        var decoded = new RuntimeOwnershipPrepare(
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(0, 8)),
            shortcut.Kind,
            shortcut.ScanCode,
            shortcut.Modifiers,
            secondary == shortcut ? null : secondary,
            DecodeShortcutTarget(payload.Slice(26, 8)));
        // Both bindings are validated only after the record is built, so undefined kinds and bad
        // modifier masks on the wire are rejected.
        ValidateOwnership(decoded.Epoch, decoded.Shortcut);
        ValidateOwnership(decoded.Epoch, decoded.EffectiveRegionShortcut);
        return decoded;
    }

    public static byte[] EncodeRegionGesture(RuntimeRegionGesture gesture)
    {
        // Only the phase is validated. Coordinates and timestamp are written as given, including
        // negative coordinates.
        if (!Enum.IsDefined(gesture.Phase))
        {
            throw new CompatibilityProtocolException("The runtime region gesture is invalid.");
        }

        var output = new byte[RegionGestureSize];
        output[0] = (byte)gesture.Phase;
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(1, 4), gesture.StartX);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(5, 4), gesture.StartY);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(9, 4), gesture.CurrentX);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(13, 4), gesture.CurrentY);
        // The timestamp is stored as an unsigned 64-bit value.
        BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(17, 8), gesture.TimestampMs);
        return output;
    }

    public static RuntimeRegionGesture DecodeRegionGesture(ReadOnlySpan<byte> payload)
    {
        // Apart from length and phase, the decoder accepts any coordinate and timestamp values.
        if (payload.Length != RegionGestureSize || !Enum.IsDefined((RuntimeRegionPhase)payload[0]))
        {
            throw new CompatibilityProtocolException("The runtime region gesture is invalid.");
        }

        return new RuntimeRegionGesture(
            (RuntimeRegionPhase)payload[0],
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(1, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(5, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(9, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(13, 4)),
            BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(17, 8)));
    }

    public static byte[] EncodeCopyRequest(RuntimeCopyRequest request)
    {
        // A zero handle or a zero process id is rejected; any other value, including a negative
        // handle, is accepted.
        if (request.TargetHwnd == 0 || request.TargetPid == 0)
        {
            throw new CompatibilityProtocolException("The runtime copy request is invalid.");
        }

        var output = new byte[CopyRequestSize];
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(0, 8), request.TargetHwnd);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(8, 4), request.TargetPid);
        return output;
    }

    public static RuntimeCopyRequest DecodeCopyRequest(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != CopyRequestSize)
        {
            throw new CompatibilityProtocolException("The runtime copy request is invalid.");
        }

        var decoded = new RuntimeCopyRequest(
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(0, 8)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4)));
        // The encoder is called only for its zero checks, and its output is discarded.
        EncodeCopyRequest(decoded);
        return decoded;
    }

    public static byte[] EncodeCopyResult(bool posted)
    {
        // One byte: 1 when posted, otherwise 0.
        return [(byte)(posted ? 1 : 0)];
    }

    public static bool DecodeCopyResult(ReadOnlySpan<byte> payload)
    {
        // Only 0 and 1 are accepted, matching the encoder's output.
        if (payload.Length != 1 || payload[0] > 1)
        {
            throw new CompatibilityProtocolException("The runtime copy result is invalid.");
        }

        return payload[0] == 1;
    }

    public static byte[] EncodeOverlayState(RuntimeOverlayState state)
    {
        // The generation must be positive, width and height must be 1–32768 and DPI 48–960. Left
        // and Top are unrestricted, so windows on monitors to the left of or above the origin can
        // have negative coordinates.
        if (state.VisualGeneration <= 0 || state.Width <= 0 || state.Height <= 0 ||
            state.Width > 32768 || state.Height > 32768 || state.Dpi is < 48 or > 960)
        {
            throw new CompatibilityProtocolException("The runtime overlay state is invalid.");
        }

        var output = new byte[OverlayStateSize];
        BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(0, 8), state.VisualGeneration);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(8, 4), state.Left);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(12, 4), state.Top);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(16, 4), state.Width);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(20, 4), state.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(24, 4), state.Dpi);
        // Byte 28 holds the anchoring flag as 0 or 1; the decoder rejects any other value.
        output[28] = (byte)(state.AnchoredBelow ? 1 : 0);
        return output;
    }

    public static RuntimeOverlayState DecodeOverlayState(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != OverlayStateSize || payload[28] > 1)
        {
            throw new CompatibilityProtocolException("The runtime overlay state is invalid.");
        }

        var state = new RuntimeOverlayState(
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(0, 8)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(12, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(16, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(20, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(24, 4)),
            payload[28] == 1);
        // The encoder is called only to apply its range checks to the decoded values; its bytes
        // are discarded.
        EncodeOverlayState(state);
        return state;
    }

    public static byte[] EncodeOverlayClose(long visualGeneration)
    {
        if (visualGeneration <= 0)
        {
            throw new CompatibilityProtocolException("The runtime overlay generation is invalid.");
        }

        var output = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(output, visualGeneration);
        return output;
    }

    public static long DecodeOverlayClose(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 8)
        {
            throw new CompatibilityProtocolException("The runtime overlay generation is invalid.");
        }

        var visualGeneration = BinaryPrimitives.ReadInt64LittleEndian(payload);
        // The encoder call re-applies the positive-generation rule and discards its bytes.
        EncodeOverlayClose(visualGeneration);
        return visualGeneration;
    }

    public static byte[] EncodeOwnershipEpoch(long epoch)
    {
        // Zero and negative epochs are rejected. Other codec methods also require an epoch above
        // zero inside ValidateOwnership.
        if (epoch <= 0)
        {
            throw new CompatibilityProtocolException("The runtime ownership epoch is invalid.");
        }

        var output = new byte[OwnershipEpochSize];
        BinaryPrimitives.WriteInt64LittleEndian(output, epoch);
        return output;
    }

    public static long DecodeOwnershipEpoch(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != OwnershipEpochSize)
        {
            throw new CompatibilityProtocolException("The runtime ownership epoch is invalid.");
        }

        var epoch = BinaryPrimitives.ReadInt64LittleEndian(payload);
        if (epoch <= 0)
        {
            throw new CompatibilityProtocolException("The runtime ownership epoch is invalid.");
        }

        return epoch;
    }

    private static void ValidateCaptureComplete(RuntimeCaptureComplete complete)
    {
        // The total must be 1 through RuntimeProtocol.MaximumCaptureBytes, and the hash must be 32
        // bytes, the SHA-256 digest size.
        if (complete.TotalLength <= 0 || complete.TotalLength > RuntimeProtocol.MaximumCaptureBytes ||
            complete.Sha256.Length != 32)
        {
            throw new CompatibilityProtocolException("The runtime capture completion is invalid.");
        }
    }

    private static void ValidateTriggerSnapshot(RuntimeTriggerSnapshot snapshot)
    {
        // DPI must be 1–960. The monitor handle must be non-zero, and both the counter and its
        // frequency must be positive.
        if (snapshot.MonitorHandle == 0 || snapshot.Dpi is 0 or > 960 ||
            snapshot.TriggerQpc <= 0 || snapshot.QpcFrequency <= 0)
        {
            throw new CompatibilityProtocolException("The runtime trigger snapshot is invalid.");
        }
    }

    private static void ValidateOwnership(long epoch, RuntimeShortcutBinding shortcut)
    {
        // ScanCode must be 1–65535 and Modifiers may use only the low four bits: 0x5 passes, 0x10
        // fails. A ModifierTap must carry no modifiers, while a Combination must carry at least
        // one.
        if (epoch <= 0 || !Enum.IsDefined(shortcut.Kind) || shortcut.ScanCode is 0 or > 0xFFFF ||
            (shortcut.Modifiers & ~0xFu) != 0 ||
            (shortcut.Kind == RuntimeShortcutKind.ModifierTap && shortcut.Modifiers != 0) ||
            (shortcut.Kind == RuntimeShortcutKind.Combination && shortcut.Modifiers == 0))
        {
            throw new CompatibilityProtocolException("The runtime ownership preparation is invalid.");
        }
    }

    private static void ValidateCaptureBegin(RuntimeCaptureBegin begin)
    {
        // The hotspot must lie inside the image: for width 100, HotspotX may be 0 through 99.
        // Rotation is limited to quarter turns. DPI only has to be non-zero, with no upper bound
        // here, and each timing must be non-negative.
        if (begin.TotalLength <= 0 || begin.TotalLength > RuntimeProtocol.MaximumCaptureBytes ||
            begin.Width <= 0 || begin.Width > RuntimeProtocol.MaximumCaptureDimension || begin.Height <= 0 || begin.Height > RuntimeProtocol.MaximumCaptureDimension ||
            begin.HotspotX < 0 || begin.HotspotX >= begin.Width ||
            begin.HotspotY < 0 || begin.HotspotY >= begin.Height ||
            begin.Dpi == 0 || !Enum.IsDefined(begin.Provider) ||
            begin.Rotation is not (0 or 90 or 180 or 270) ||
            begin.CaptureMicroseconds < 0 || begin.NormalizeMicroseconds < 0 ||
            begin.EncodeMicroseconds < 0)
        {
            throw new CompatibilityProtocolException("The runtime capture metadata is invalid.");
        }
    }

    private static void ValidatePronunciationState(RuntimePronunciationState state)
    {
        // Because && binds tighter than ||, this reads as: undefined status, or Ready without
        // Available, or Retryable with any status other than Error.
        if (!Enum.IsDefined(state.Status) ||
            state.Status == RuntimePronunciationStatus.Ready && !state.Available ||
            state.Retryable && state.Status != RuntimePronunciationStatus.Error)
        {
            throw new CompatibilityProtocolException("The runtime pronunciation state is invalid.");
        }
    }

    private static void ValidateProtectedText(string value)
    {
        if (value.IndexOfAny(['\0', '<', '>']) >= 0 || value.Any(character =>
                char.IsControl(character) && character is not ('\n' or '\r' or '\t')) ||
            Uri.TryCreate(value, UriKind.Absolute, out _) || Path.IsPathRooted(value))
        {
            throw new CompatibilityProtocolException("The runtime text field contains unsupported active content.");
        }
    }
}
