/*
 * Covers the wire codecs and state machines of the compatibility protocol. Control and runtime
 * frames round-trip over streams, and payload codecs handle capture, ownership, overlay,
 * descriptors, field deltas and machine updates; version parsing is also checked. Each codec test
 * pairs a successful round trip with inputs that must throw CompatibilityProtocolException, on
 * encode as well as on decode. The last three tests drive the generation, trigger-ownership and
 * session states through their allowed transitions and check that out-of-order steps return false
 * or throw.
 */
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Tests.Protocol;

public class ProtocolTests
{
    [Fact]
    public async Task ControlFrameRoundTripsOverAStreamAndMalformedFramesAreRefused()
    {
        var status = new CompatibilityStatus(AdministratorCompatibilityState.On, true, CompatibilityProtocol.Version, 42);
        var frame = new CompatibilityFrame(CompatibilityOperation.Status, 7, 3, CompatibilityPayloadCodec.EncodeStatus(status));
        using var stream = new MemoryStream(CompatibilityFrameCodec.Encode(frame));

        // ReadAsync reads one whole frame from the stream. Operation, request id 7 and session 3
        // survive, and the payload decodes to an equal status.
        var read = await CompatibilityFrameCodec.ReadAsync(stream, CancellationToken.None);

        Assert.Equal((CompatibilityOperation.Status, 7u, 3), (read.Operation, read.RequestId, read.SessionId));
        Assert.Equal(status, CompatibilityPayloadCodec.DecodeStatus(read.Payload));
        var bytes = CompatibilityFrameCodec.Encode(frame);
        // Changing the first byte makes Decode refuse the frame, and so does dropping its last
        // byte.
        bytes[0] = (byte)'X';
        Assert.Throws<CompatibilityProtocolException>(() => CompatibilityFrameCodec.Decode(bytes));
        Assert.Throws<CompatibilityProtocolException>(() => CompatibilityFrameCodec.Decode(CompatibilityFrameCodec.Encode(frame)[..^1]));
        // Encode refuses request id 0 and an operation value with no defined member.
        Assert.Throws<CompatibilityProtocolException>(() => CompatibilityFrameCodec.Encode(frame with { RequestId = 0 }));
        Assert.Throws<CompatibilityProtocolException>(() => CompatibilityFrameCodec.Encode(frame with { Operation = (CompatibilityOperation)0x7777 }));
        // A stream that ends after 25 bytes makes ReadAsync throw rather than return a partial
        // frame.
        await Assert.ThrowsAsync<CompatibilityProtocolException>(async () =>
            await CompatibilityFrameCodec.ReadAsync(new MemoryStream(CompatibilityFrameCodec.Encode(frame)[..25]), CancellationToken.None));
    }

    [Fact]
    public async Task RuntimeFrameRoundTripsOverAStreamWithItsGenerationScope()
    {
        var generation = Guid.NewGuid();
        var payload = RuntimePayloadCodec.EncodeFieldDelta(new RuntimeFieldDelta(RuntimeTextField.Meaning, "to run"));
        // Sequence 2, session 1, no flags, scoped to the new generation.
        var frame = new RuntimeFrame(RuntimeOperation.FieldDelta, 2, 1, RuntimeFlags.None, generation, payload);
        using var stream = new MemoryStream(RuntimeFrameCodec.Encode(frame));

        var read = await RuntimeFrameCodec.ReadAsync(stream, CancellationToken.None);

        Assert.Equal(generation, read.Generation);
        Assert.Equal(new RuntimeFieldDelta(RuntimeTextField.Meaning, "to run"), RuntimePayloadCodec.DecodeFieldDelta(read.Payload));
        // Generation-scoped operations need a generation; ownership and copy frames must not carry one.
        Assert.Throws<CompatibilityProtocolException>(() => RuntimeFrameCodec.Encode(frame with { Generation = Guid.Empty }));
        // An ownership commit carries Guid.Empty as its generation, and the epoch 5 in its payload
        // survives encode and decode.
        var commit = new RuntimeFrame(RuntimeOperation.OwnershipCommit, 1, 1, RuntimeFlags.None, Guid.Empty, RuntimePayloadCodec.EncodeOwnershipEpoch(5));
        Assert.Equal(5, RuntimePayloadCodec.DecodeOwnershipEpoch(RuntimeFrameCodec.Decode(RuntimeFrameCodec.Encode(commit)).Payload));
        Assert.Throws<CompatibilityProtocolException>(() => RuntimeFrameCodec.Encode(commit with { Generation = generation }));
        // Flag value 1 and session 0 are each refused when encoding.
        Assert.Throws<CompatibilityProtocolException>(() => RuntimeFrameCodec.Encode(frame with { Flags = (RuntimeFlags)1 }));
        Assert.Throws<CompatibilityProtocolException>(() => RuntimeFrameCodec.Encode(frame with { SessionId = 0 }));
        var bytes = RuntimeFrameCodec.Encode(frame);
        // Overwriting byte 4 of a valid frame with 9 makes Decode refuse it.
        bytes[4] = 9;
        Assert.Throws<CompatibilityProtocolException>(() => RuntimeFrameCodec.Decode(bytes));
    }

    [Fact]
    public void PayloadCodecsRoundTripAndRefuseInvalidFields()
    {
        var begin = new RuntimeCaptureBegin(100, 20, 10, 5, 5, 96, RuntimeCaptureProvider.Dxgi, 90, 1, 2, 3, 4, 6);
        Assert.Equal(begin, RuntimePayloadCodec.DecodeCaptureBegin(RuntimePayloadCodec.EncodeCaptureBegin(begin)));
        var prepare = new RuntimeOwnershipPrepare(3, RuntimeShortcutKind.ModifierTap, 0x1D, 0, null, 77);
        var decoded = RuntimePayloadCodec.DecodeOwnershipPrepare(RuntimePayloadCodec.EncodeOwnershipPrepare(prepare));
        // Only epoch and shortcut target are compared, not the whole decoded record.
        Assert.Equal((3L, 77L), (decoded.Epoch, decoded.ShortcutTarget));
        var overlay = new RuntimeOverlayState(9, 1, 2, 300, 200, 96, true);
        Assert.Equal(overlay, RuntimePayloadCodec.DecodeOverlayState(RuntimePayloadCodec.EncodeOverlayState(overlay)));
        var descriptor = new RuntimeDescriptor(4, RuntimeCapabilities.Bridge, 10, 1, Guid.NewGuid());
        Assert.Equal(descriptor, CompatibilityPayloadCodec.DecodeRuntimeDescriptor(CompatibilityPayloadCodec.EncodeRuntimeDescriptor(descriptor)));

        // Each of these is refused: an undefined text field, a 16385-character text, and a
        // malformed field-delta payload on decode.
        Assert.Throws<CompatibilityProtocolException>(() => RuntimePayloadCodec.EncodeFieldDelta(new RuntimeFieldDelta((RuntimeTextField)99, "x")));
        Assert.Throws<CompatibilityProtocolException>(() => RuntimePayloadCodec.EncodeFieldDelta(new RuntimeFieldDelta(RuntimeTextField.Meaning, new string('a', 16385))));
        Assert.Throws<CompatibilityProtocolException>(() => RuntimePayloadCodec.DecodeFieldDelta(new byte[] { 4, 2, 0, 0xC3, 0x28 }));
        // A copy request whose first value is 0 is refused, and so is a one-byte copy result.
        Assert.Throws<CompatibilityProtocolException>(() => RuntimePayloadCodec.EncodeCopyRequest(new RuntimeCopyRequest(0, 1)));
        Assert.Throws<CompatibilityProtocolException>(() => RuntimePayloadCodec.DecodeCopyResult(new byte[] { 2 }));
        // A descriptor needs a non-empty endpoint nonce, and readiness refuses capability value
        // 0x40.
        Assert.Throws<CompatibilityProtocolException>(() => CompatibilityPayloadCodec.EncodeRuntimeDescriptor(descriptor with { EndpointNonce = Guid.Empty }));
        Assert.Throws<CompatibilityProtocolException>(() => CompatibilityPayloadCodec.EncodeRuntimeReadiness(new RuntimeReadiness(4, (RuntimeCapability)0x40, RuntimeReadinessFlags.None)));
    }

    [Fact]
    public void MachineUpdateBeginAndAppendPayloadsRoundTrip()
    {
        var id = Guid.NewGuid();
        // The digest field is 32 bytes, the size of the SHA-256 hash that SignedPackage puts
        // there.
        var begin = new MachineUpdateBegin(id, MachineUpdateProduct.QuavoLioCompatibility, MachineUpdateChannel.Stable,
            new MachineVersion(1, 2, 3, 4), 1, 4, 1024, new byte[32]);
        var read = MachineUpdatePayloadCodec.DecodeBegin(MachineUpdatePayloadCodec.EncodeBegin(begin));
        Assert.Equal((id, begin.Version, 1024L), (read.TransactionId, read.Version, read.PackageLength));

        var append = MachineUpdatePayloadCodec.DecodeAppend(MachineUpdatePayloadCodec.EncodeAppend(new MachineUpdateAppend(id, 64, [1, 2, 3])));
        Assert.Equal((id, 64L), (append.TransactionId, append.Offset));
        Assert.Equal(new byte[] { 1, 2, 3 }, append.Bytes);
        Assert.Equal(id, MachineUpdatePayloadCodec.DecodeIdentity(MachineUpdatePayloadCodec.EncodeIdentity(id)));
        // A negative append offset and a product of 0 are refused on encode.
        Assert.Throws<CompatibilityProtocolException>(() => MachineUpdatePayloadCodec.EncodeAppend(new MachineUpdateAppend(id, -1, [1])));
        Assert.Throws<CompatibilityProtocolException>(() => MachineUpdatePayloadCodec.EncodeBegin(begin with { Product = 0 }));
        Assert.True(MachineVersion.TryParse("1.2.10.0", out var version) && version.CompareTo(new MachineVersion(1, 2, 9, 9)) > 0);
        // Exactly four parts are required; three are refused.
        Assert.False(MachineVersion.TryParse("1.2.3", out _));
    }

    [Fact]
    public void GenerationStateFollowsCapturePresentationAndClose()
    {
        var state = new RuntimeGenerationState();
        var generation = Guid.NewGuid();
        Assert.True(state.TryBegin(generation));
        uint sequence = 1;
        // Each call hands out the next sequence number.
        RuntimeFrame Frame(RuntimeOperation operation) => new(operation, sequence++, 1, RuntimeFlags.None, generation, []);

        // A chunk before CaptureBegin is refused. The decrement after it hands the same sequence
        // number to the next frame.
        Assert.False(state.TryApply(Frame(RuntimeOperation.CaptureChunk)));
        sequence--;
        // This order walks capture, loading, field delta and success, and each step is accepted in
        // turn.
        foreach (var operation in new[] { RuntimeOperation.CaptureBegin, RuntimeOperation.CaptureChunk, RuntimeOperation.CaptureComplete, RuntimeOperation.Loading, RuntimeOperation.FieldDelta, RuntimeOperation.Success })
            Assert.True(state.TryApply(Frame(operation)), operation.ToString());
        Assert.Equal(RuntimeGenerationPhase.Success, state.Phase);
        // Acknowledging a close that was never requested is refused, and a new generation cannot
        // begin while this one is still open.
        Assert.False(state.TryApply(Frame(RuntimeOperation.CloseAcknowledged)));
        sequence--;
        Assert.False(state.TryBegin(Guid.NewGuid()));
        // Close must be requested and then acknowledged; only after both does TryBegin accept a
        // new generation.
        Assert.True(state.TryApply(Frame(RuntimeOperation.CloseRequested)));
        Assert.True(state.TryApply(Frame(RuntimeOperation.CloseAcknowledged)));
        Assert.True(state.TryBegin(Guid.NewGuid()));
    }

    [Fact]
    public void OwnershipHandoffNeedsPrepareYieldAndCommitOfOneEpoch()
    {
        var ownership = new TriggerOwnershipState(TriggerOwner.MediumClient);
        // BeginHandoff returns the epoch that every later step must name. A second handoff while
        // one is pending throws.
        var epoch = ownership.BeginHandoff(TriggerOwner.Agent);
        Assert.Throws<InvalidOperationException>(() => ownership.BeginHandoff(TriggerOwner.Agent));
        // Commit fails until the epoch is both prepared by the new owner and yielded by the old
        // one. Preparing with the wrong epoch is refused.
        Assert.False(ownership.Commit(epoch, TriggerOwner.Agent));
        Assert.False(ownership.MarkPrepared(epoch + 1, TriggerOwner.Agent));
        Assert.True(ownership.MarkPrepared(epoch, TriggerOwner.Agent));
        Assert.True(ownership.MarkYielded(epoch, TriggerOwner.MediumClient));
        // Between yield and commit, no owner is accepting.
        Assert.Null(ownership.AcceptingOwner);
        Assert.True(ownership.Commit(epoch, TriggerOwner.Agent));
        Assert.Equal(TriggerOwner.Agent, ownership.AcceptingOwner);
        // Recover with the committed epoch restores the earlier owner, MediumClient.
        Assert.True(ownership.Recover(epoch));
        Assert.Equal(TriggerOwner.MediumClient, ownership.AcceptingOwner);
    }

    [Fact]
    public void SessionStateMovesOnlyAlongItsLifecycle()
    {
        var session = new CompatibilitySessionState();
        // Ready before start is refused, and a process id of 0 is refused even after start.
        Assert.False(session.TryMarkReady(5));
        Assert.True(session.TryBeginStart());
        Assert.False(session.TryMarkReady(0));
        Assert.True(session.TryMarkReady(5));
        // Ready moves the phase to On and stores the agent process id.
        Assert.Equal((CompatibilitySessionPhase.On, 5), (session.Phase, session.AgentProcessId));
        Assert.True(session.TryBeginStop());
        // Once stop begins and completes, the stored process id is reset to 0.
        Assert.True(session.TryMarkStopped());
        Assert.Equal(0, session.AgentProcessId);
        // AgentReady refuses a nonce made of 32 uppercase letters.
        Assert.Throws<CompatibilityProtocolException>(() => CompatibilityPipeNames.AgentReady(1, new string('A', 32)));
    }
}
