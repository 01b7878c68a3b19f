using System.IO.Pipes;
using System.Security.Cryptography;
using QuavoLio.Compatibility.Agent;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;
using QuavoLio.Native;

namespace QuavoLio.Tests.Agent;

public class AgentTests
{
    /// <summary>
    /// Session 1 and a nonce that is new on each run. The "N" format gives 32 lowercase hex digits,
    /// which is the nonce shape that TryParse accepts further down.
    /// </summary>
    private static readonly CompatibilityAgentCommand Command = new(1, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Frames carry no flags and an empty generation. Sequence and session default to 1, so unless
    /// overridden they match the session of Command.
    /// </summary>
    private static RuntimeFrame Frame(RuntimeOperation operation, byte[] payload, uint sequence = 1, int session = 1) =>
        new(operation, sequence, session, RuntimeFlags.None, Guid.Empty, payload);

    [Fact]
    public async Task RuntimeFramesReachOwnershipCopyAndOverlayOverTheRuntimePipe()
    {
        var monitor = new AgentInputMonitor();
        var ownership = new AgentOwnershipController(monitor);
        var copies = new List<RuntimeCopyRequest>();
        var router = new AgentRuntimeFrameRouter(ownership, request => { copies.Add(request); return true; }, monitor.SetOverlay, monitor.SetShortcutTarget);
        var disconnected = new TaskCompletionSource();
        // On disconnect, ownership is reset and the completion source is set, which the test
        // awaits once the client is closed.
        var server = new AgentRuntimePipeServer(Command, default, router.HandleAsync, _ => { ownership.ResetOnDisconnect(); disconnected.SetResult(); return ValueTask.CompletedTask; });
        var serving = server.RunAsync(CancellationToken.None);

        await using (var app = new NamedPipeClientStream(".", CompatibilityPipeNames.Runtime(1, Command.EndpointNonce), PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await app.ConnectAsync(5000);
            // Writes one frame and returns the next frame read from the pipe. This pairing holds
            // only if no other frame is queued ahead of the answer.
            async Task<RuntimeFrame> Exchange(RuntimeFrame request)
            {
                await app.WriteAsync(RuntimeFrameCodec.Encode(request));
                return await RuntimeFrameCodec.ReadAsync(app, CancellationToken.None);
            }

            // Prepares epoch 1. The reply must be OwnershipPrepared and carry the same epoch back.
            var prepared = await Exchange(Frame(RuntimeOperation.OwnershipPrepared, RuntimePayloadCodec.EncodeOwnershipPrepare(
                new RuntimeOwnershipPrepare(1, RuntimeShortcutKind.Combination, 0x2E, 2, null, 99))));
            Assert.Equal((RuntimeOperation.OwnershipPrepared, 1L), (prepared.Operation, RuntimePayloadCodec.DecodeOwnershipEpoch(prepared.Payload)));
            var stub = NativePlatformService.LastMonitor!;
            Assert.Equal((ShortcutKind.KeyChord, 0x2Eu, 99L), (stub.Shortcut.Kind, stub.Shortcut.ScanCode, stub.ShortcutTarget));

            // Committing the prepared epoch 1 must mark ownership committed and make the monitor
            // accept epoch 1.
            var committed = await Exchange(Frame(RuntimeOperation.OwnershipCommit, RuntimePayloadCodec.EncodeOwnershipEpoch(1), 2));
            Assert.Equal(RuntimeOperation.OwnershipCommitted, committed.Operation);
            Assert.True(ownership.IsCommitted);
            Assert.Equal(1, monitor.CurrentAcceptingEpoch);

            // The copy request goes through the recording callback unchanged, and the callback's
            // true comes back as the copy result.
            var copy = await Exchange(Frame(RuntimeOperation.CopyRequest, RuntimePayloadCodec.EncodeCopyRequest(new RuntimeCopyRequest(77, 4242)), 3));
            Assert.True(RuntimePayloadCodec.DecodeCopyResult(copy.Payload));
            Assert.Equal(new RuntimeCopyRequest(77, 4242), Assert.Single(copies));

            // Another session's frame is dropped: the next answer is the one to the frame after it.
            await app.WriteAsync(RuntimeFrameCodec.Encode(Frame(RuntimeOperation.CopyRequest, RuntimePayloadCodec.EncodeCopyRequest(new RuntimeCopyRequest(5, 5)), 4, session: 2)));
            await app.WriteAsync(RuntimeFrameCodec.Encode(Frame(RuntimeOperation.OverlaySet, RuntimePayloadCodec.EncodeOverlayState(new RuntimeOverlayState(12, 0, 0, 300, 200, 96, true)), 5)));
            // The reply echoes sequence 6. That shows the frames with sequences 4 and 5 produced
            // no answer that would have been read first.
            var revoked = await Exchange(Frame(RuntimeOperation.OwnershipYielded, RuntimePayloadCodec.EncodeOwnershipEpoch(2), 6));
            Assert.Equal((RuntimeOperation.OwnershipYielded, 6u), (revoked.Operation, revoked.Sequence));
            // Still one copy, so the session 2 request never reached the callback.
            Assert.Single(copies);
            Assert.Equal(12, stub.OverlayGeneration);
            Assert.False(ownership.IsCommitted);
        }

        // Disposing the client ends the connection. The disconnect callback must run within five
        // seconds.
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await serving;
        // Once RunAsync has finished, no client is connected, and publishing must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await server.PublishAsync(Frame(RuntimeOperation.OverlayClear, []), CancellationToken.None));
        monitor.Dispose();
    }

    [Fact]
    public async Task AcceptedNativeTriggerEndsInCaptureFramesThatCarryTheCapture()
    {
        var frames = new List<RuntimeFrame>();
        // Stores a copy of each payload, so the checks further down don't depend on what later
        // happens to the publisher's buffers.
        var publisher = new AgentCapturePublisher(1, (frame, _) => { frames.Add(frame with { Payload = frame.Payload.ToArray() }); return ValueTask.CompletedTask; });
        var png = RandomNumberGenerator.GetBytes(150_000);
        // The fake keeps its own copy of the random bytes in Original, because the png array
        // itself is expected to be all zeros by the end.
        var source = new CaptureFake(png);
        var coordinator = new AgentTriggerCoordinator(trigger => Snapshot(trigger, ForegroundDisposition.ElevatedEligible), source, publisher);
        var monitor = new AgentInputMonitor();
        var processing = new List<Task>();
        monitor.Triggered += trigger => processing.Add(coordinator.ProcessAsync(trigger, CancellationToken.None));
        // Prepares epoch 3 with a ModifierTap binding. Preparing alone does not let triggers
        // through.
        Assert.True(await monitor.PrepareAsync(3, new RuntimeShortcutBinding(RuntimeShortcutKind.ModifierTap, 0x1D, 0), CancellationToken.None));
        NativePlatformService.LastMonitor!.RaiseTriggered(new TriggerEventArgs(500, 400, 10, 1000, 77, 1, 96));
        // The first raise happens before SetAccepting, so the agent's monitor must not forward it.
        Assert.Empty(processing);
        Assert.True(monitor.SetAccepting(3, true));
        // Now that epoch 3 is accepting, the same raise is forwarded and starts one coordinator
        // run.
        NativePlatformService.LastMonitor!.RaiseTriggered(new TriggerEventArgs(500, 400, 10, 1000, 77, 1, 96));
        await Task.WhenAll(processing);

        Assert.Equal(RuntimeOperation.CaptureBegin, frames[0].Operation);
        Assert.Equal(RuntimeOperation.CaptureComplete, frames[^1].Operation);
        Assert.Equal(3, frames.Count(frame => frame.Operation == RuntimeOperation.CaptureChunk));
        var begin = RuntimePayloadCodec.DecodeCaptureBegin(frames[0].Payload);
        // The begin frame carries the full image length and the pointer position from the native
        // trigger.
        Assert.Equal((150_000, 500, 400), (begin.TotalLength, begin.PointerX, begin.PointerY));
        // The chunk payloads, joined in frame order, must rebuild the image byte for byte. The
        // complete frame must carry the SHA-256 of the whole image.
        var assembled = frames.Where(f => f.Operation == RuntimeOperation.CaptureChunk).SelectMany(f => RuntimePayloadCodec.DecodeCaptureChunk(f.Payload).Bytes).ToArray();
        Assert.Equal(source.Original, assembled);
        Assert.Equal(SHA256.HashData(source.Original), RuntimePayloadCodec.DecodeCaptureComplete(frames[^1].Payload).Sha256);
        var state = new RuntimeGenerationState();
        // A fresh generation state must accept the first frame's generation and then apply every
        // frame in order, begin and complete included.
        Assert.True(state.TryBegin(frames[0].Generation));
        Assert.All(frames, frame => Assert.True(state.TryApply(frame)));
        // The array handed out by the capture source must be zeroed once the frames are published.
        Assert.All(png, b => Assert.Equal(0, b));
        monitor.Dispose();
    }

    [Fact]
    public async Task StaleEpochsAndUnsupportedForegroundsAreNotCaptured()
    {
        var frames = new List<RuntimeFrame>();
        var publisher = new AgentCapturePublisher(1, (frame, _) => { frames.Add(frame with { Payload = frame.Payload.ToArray() }); return ValueTask.CompletedTask; });
        // The snapshot lambda captures this variable, so changing it changes the disposition of
        // later triggers.
        var disposition = ForegroundDisposition.Unsupported;
        var coordinator = new AgentTriggerCoordinator(trigger => Snapshot(trigger, disposition), new CaptureFake([1]), publisher);

        await coordinator.ProcessAsync(Trigger(5), CancellationToken.None);
        // An unsupported foreground produces exactly one failure frame, UnsupportedForeground, and
        // no capture.
        Assert.Equal(RuntimeFailureCategory.UnsupportedForeground, RuntimePayloadCodec.DecodeFailure(Assert.Single(frames).Payload));
        disposition = ForegroundDisposition.Ordinary;
        // Epoch 4 is lower than the 5 already seen, so the trigger is dropped and no frame is
        // added.
        await coordinator.ProcessAsync(Trigger(4), CancellationToken.None);
        Assert.Single(frames);
        // Epoch 5 again is not treated as stale. With an ordinary foreground it gives an
        // OrdinaryTrigger frame.
        await coordinator.ProcessAsync(Trigger(5), CancellationToken.None);
        Assert.Equal(RuntimeOperation.OrdinaryTrigger, frames[^1].Operation);
        coordinator.Dispose();
        // After Dispose, even a newer epoch publishes nothing, so the count stays at 2.
        await coordinator.ProcessAsync(Trigger(6), CancellationToken.None);
        Assert.Equal(2, frames.Count);
    }

    [Fact]
    public void AgentCommandTakesExactlyASessionAndALowercaseNonce()
    {
        var nonce = new string('a', 32);
        // Accepted only as "--session" with a positive number, then "--nonce" with exactly 32
        // lowercase characters. Session 0, an uppercase nonce, swapped order and a 31-character
        // nonce are each rejected.
        Assert.True(CompatibilityAgentCommand.TryParse(["--session", "3", "--nonce", nonce], out var command));
        Assert.Equal((3, nonce), (command.SessionId, command.Nonce));
        Assert.False(CompatibilityAgentCommand.TryParse(["--session", "0", "--nonce", nonce], out _));
        Assert.False(CompatibilityAgentCommand.TryParse(["--session", "3", "--nonce", nonce.ToUpperInvariant()], out _));
        Assert.False(CompatibilityAgentCommand.TryParse(["--nonce", nonce, "--session", "3"], out _));
        Assert.False(CompatibilityAgentCommand.TryParse(["--session", "3", "--nonce", nonce[1..]], out _));
        // Main must return exit code 2 when the nonce is missing and 1 for a well-formed command.
        Assert.Equal(2, QuavoLio.Compatibility.Agent.Program.Main(["--session", "3"]));
        Assert.Equal(1, QuavoLio.Compatibility.Agent.Program.Main(["--session", "3", "--nonce", nonce]));
    }

    /// <summary>
    /// Only the epoch varies; every other trigger field is fixed.
    /// </summary>
    private static AgentTriggerEvent Trigger(long epoch) => new(epoch, 10, 20, 1, 1000, 77, 1, 96);

    /// <summary>
    /// Copies the trigger's pointer, monitor, DPI and timing into a snapshot with the chosen
    /// foreground disposition.
    /// </summary>
    private static PhysicalTriggerSnapshot Snapshot(AgentTriggerEvent trigger, ForegroundDisposition disposition) =>
        new(1, disposition, trigger.PointerX, trigger.PointerY, trigger.MonitorHandle, trigger.Dpi, trigger.TriggerQpc, trigger.QpcFrequency);

    /// <summary>
    /// Returns the very array it was built with, not a copy, so the capture test can see that array
    /// cleared after publishing.
    /// </summary>
    private sealed class CaptureFake(byte[] png) : IAgentCaptureSource
    {
        public byte[] Original { get; } = png.ToArray();

        public ValueTask<AgentCaptureOutcome> CaptureAsync(PhysicalTriggerSnapshot trigger, CancellationToken cancellationToken) =>
            ValueTask.FromResult(new AgentCaptureOutcome(new AgentCaptureSnapshot(png, 300, 100, 150, 50, trigger.Dpi,
                RuntimeCaptureProvider.Gdi, 0, 1, 1, 1), RuntimeFailureCategory.System));
    }
}
