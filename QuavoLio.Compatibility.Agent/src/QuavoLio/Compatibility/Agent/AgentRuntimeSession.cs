/*
 * Builds and runs one agent session. Runtime frames arrive on a pipe server and are routed to
 * ownership control, copy posting, overlay updates and shortcut targets. Input triggers go to a
 * coordinator that classifies the foreground, captures and publishes. Start launches the server,
 * reports readiness on a separate pipe, and begins two tasks: a watcher that stops the lifetime
 * when the server ends, and a single loop that sends region gestures in order. Other input events
 * are published as fire-and-forget frames, and any that fail are dropped. Dispose detaches the
 * handlers, ends the gesture queue and stops the lifetime.
 */
using System.IO.Pipes;
using System.Threading.Channels;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

internal sealed class AgentRuntimeSession : IDisposable
{
    private readonly CompatibilityAgentCommand command;
    private readonly HeadlessAgentLifetime lifetime;
    private readonly AgentInputMonitor inputMonitor;
    private readonly AgentRuntimePipeServer runtimeServer;
    private readonly AgentTriggerCoordinator triggerCoordinator;
    private Task? runtimeTask;
    private bool disposed;
    /// <summary>
    /// Gestures may be written from more than one thread, but only the one publishing loop reads
    /// them, so frames go out in queue order.
    /// </summary>
    private readonly Channel<AgentRegionEvent> regionGestures = Channel.CreateUnbounded<AgentRegionEvent>(new()
    {
        SingleReader = true,
        SingleWriter = false
    });

    public AgentRuntimeSession(CompatibilityAgentCommand command, CompatibilityTokenSnapshot current, HeadlessAgentLifetime lifetime)
    {
        this.command = command ?? throw new ArgumentNullException(nameof(command));
        this.lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        inputMonitor = new AgentInputMonitor();
        // The input monitor serves as the ownership controller's trigger endpoint, so commit and
        // yield directly change which epoch the monitor accepts.
        var ownership = new AgentOwnershipController(inputMonitor);
        var copyPoster = new AgentCopyPoster(current);
        var router = new AgentRuntimeFrameRouter(
            ownership,
            copyPoster.TryPost,
            inputMonitor.SetOverlay,
            inputMonitor.SetShortcutTarget);
        runtimeServer = new AgentRuntimePipeServer(
            command,
            current,
            router.HandleAsync,
            _ =>
            {
                // On pipe disconnect the ownership state is reset, and the monitor stays off until
                // a new prepare and commit arrive.
                ownership.ResetOnDisconnect();
                return ValueTask.CompletedTask;
            });
        var foregroundClassifier = new CompatibilityForegroundClassifier(current);
        var capturePublisher = new AgentCapturePublisher(command.SessionId, runtimeServer.PublishAsync);
        triggerCoordinator = new AgentTriggerCoordinator(
            trigger => foregroundClassifier.Capture(new ForegroundTriggerObservation(
                trigger.ForegroundProcessId,
                trigger.PointerX,
                trigger.PointerY,
                trigger.MonitorHandle,
                trigger.Dpi,
                trigger.TriggerQpc,
                trigger.QpcFrequency)),
            new AgentCaptureSource(),
            capturePublisher);
        inputMonitor.Triggered += OnTriggered;
        inputMonitor.RegionTriggered += OnRegionTriggered;
        inputMonitor.RegionSelectionRequested += OnRegionSelectionRequested;
        inputMonitor.OverlayCloseRequested += OnOverlayCloseRequested;
    }

    public bool Start()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        try
        {
            runtimeTask = runtimeServer.RunAsync(lifetime.Token);
            // If the server task is already finished when RunAsync returns, readiness is never
            // signalled and Start reports failure.
            if (runtimeTask.IsCompleted) return false;
            // Readiness is sent only after the server task is running; a connect timeout here
            // surfaces as TimeoutException, which the filter below turns into false.
            SignalReady();
            _ = ObserveRuntimeAsync(runtimeTask);
            _ = PublishRegionGesturesAsync();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        inputMonitor.Triggered -= OnTriggered;
        inputMonitor.RegionTriggered -= OnRegionTriggered;
        inputMonitor.RegionSelectionRequested -= OnRegionSelectionRequested;
        inputMonitor.OverlayCloseRequested -= OnOverlayCloseRequested;
        // Completing the writer lets the publishing loop drain what is queued and then leave its
        // foreach.
        regionGestures.Writer.TryComplete();
        triggerCoordinator.Dispose();
        inputMonitor.Dispose();
        // The lifetime may already be disposed, and that case is ignored so Dispose can finish.
        try { lifetime.Stop(); }
        catch (ObjectDisposedException) { }
    }

    private void OnTriggered(AgentTriggerEvent trigger) => _ = triggerCoordinator.ProcessAsync(trigger, lifetime.Token);

    private void OnRegionSelectionRequested(AgentRegionEvent region) => regionGestures.Writer.TryWrite(region);

    private void OnOverlayCloseRequested(long visualGeneration) => _ = PublishOverlayCloseAsync(visualGeneration);

    private async Task PublishOverlayCloseAsync(long visualGeneration)
    {
        // Nothing is sent while the monitor reports an accepting epoch of zero.
        if (inputMonitor.CurrentAcceptingEpoch == 0) return;
        try
        {
            // Unsolicited frames use sequence 1 and a fresh id; pipe, protocol or cancellation
            // failures just drop the frame.
            await runtimeServer.PublishAsync(new RuntimeFrame(
                RuntimeOperation.OverlayClose,
                1,
                command.SessionId,
                RuntimeFlags.None,
                Guid.NewGuid(),
                RuntimePayloadCodec.EncodeOverlayClose(visualGeneration)), lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or CompatibilityProtocolException or OperationCanceledException)
        {
            return;
        }
    }

    private void OnRegionTriggered(AgentTriggerEvent trigger) => _ = PublishRegionTriggerAsync(trigger);

    private async Task PublishRegionTriggerAsync(AgentTriggerEvent trigger)
    {
        // A trigger raised under an epoch that has since changed (for example 4 after a yield to
        // 5) is discarded.
        if (trigger.Epoch != inputMonitor.CurrentAcceptingEpoch) return;
        try
        {
            await runtimeServer.PublishAsync(new RuntimeFrame(
                RuntimeOperation.RegionTrigger,
                1,
                command.SessionId,
                RuntimeFlags.None,
                Guid.NewGuid(),
                RuntimePayloadCodec.EncodeTriggerSnapshot(new RuntimeTriggerSnapshot(
                    trigger.PointerX,
                    trigger.PointerY,
                    trigger.MonitorHandle,
                    trigger.Dpi,
                    trigger.TriggerQpc,
                    trigger.QpcFrequency))), lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or CompatibilityProtocolException or OperationCanceledException)
        {
            return;
        }
    }

    private async Task PublishRegionGesturesAsync()
    {
        try
        {
            await foreach (var region in regionGestures.Reader.ReadAllAsync(lifetime.Token))
            {
                try
                {
                    var frame = new RuntimeFrame(
                        RuntimeOperation.RegionGesture,
                        1,
                        command.SessionId,
                        RuntimeFlags.None,
                        Guid.NewGuid(),
                        RuntimePayloadCodec.EncodeRegionGesture(region.Gesture));
                    await runtimeServer.PublishAsync(frame, lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or InvalidOperationException or CompatibilityProtocolException or OperationCanceledException)
                {
                    continue;
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.Token.IsCancellationRequested)
        {
            return;
        }
    }

    private void SignalReady()
    {
        using var pipe = new NamedPipeClientStream(
            ".",
            CompatibilityPipeNames.AgentReady(command.SessionId, command.Nonce),
            PipeDirection.Out);
        pipe.Connect(2000);
        // Readiness advertises the protocol version, the bridge capability and the trigger,
        // runtime and capture-preflight endpoints.
        var payload = CompatibilityPayloadCodec.EncodeRuntimeReadiness(new RuntimeReadiness(
            RuntimeProtocol.Version,
            RuntimeCapabilities.Bridge,
            RuntimeReadinessFlags.TriggerEndpoint | RuntimeReadinessFlags.RuntimeEndpoint
            | RuntimeReadinessFlags.CapturePreflight));
        pipe.Write(payload);
        pipe.Flush();
    }

    private async Task ObserveRuntimeAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) when (lifetime.Token.IsCancellationRequested) { }
        finally
        {
            // Whenever the server task ends, the lifetime is stopped unless Dispose has already
            // done so.
            if (!disposed)
            {
                try { lifetime.Stop(); }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
