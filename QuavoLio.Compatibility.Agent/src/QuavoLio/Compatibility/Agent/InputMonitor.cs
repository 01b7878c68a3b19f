/*
 * Relays shortcut, region-selection and overlay-close events from a native input monitor to
 * subscribers. Each relayed event is stamped with an epoch and is passed on only while acceptance
 * is on. AgentInputMonitor owns at most one backend at a time, and a single lock guards all its
 * state. PrepareAsync installs or reuses a running backend for a strictly newer epoch and leaves
 * acceptance off; SetAccepting then turns delivery and region selection on or off. The cached
 * overlay state and shortcut target are replayed into every new backend before it starts.
 * WinRtAgentInputMonitorBackend translates the native monitor's callbacks into the agent's own
 * event types.
 */
using QuavoLio.Compatibility.Protocol;
using QuavoLio.Native;
using static QuavoLio.Native.NativePlatformService;

namespace QuavoLio.Compatibility.Agent;

internal interface IAgentInputMonitorBackend : IDisposable
{
    event Action<AgentNativeTrigger>? Triggered;

    event Action<AgentNativeTrigger>? RegionTriggered;

    event Action<AgentRegionEvent>? RegionSelectionRequested;

    /// <summary>
    /// The default accessors are empty, so a backend that does not implement this event ignores
    /// subscriptions and never raises a close request.
    /// </summary>
    event Action<long>? OverlayCloseRequested
    {
        add { }
        remove { }
    }

    bool IsRunning { get; }

    void Start();

    void Stop();

    void SetRegionSelectionEnabled(bool enabled);

    /// <summary>
    /// Default no-op; a backend without a shortcut target simply ignores the window.
    /// </summary>
    void SetShortcutTarget(long window) { }

    void SetOverlay(RuntimeOverlayState? state) { }
}

internal sealed class AgentInputMonitor : IAgentTriggerEndpoint, IDisposable
{
    /// <summary>
    /// Builds a backend from the main binding and the region binding; it is called only inside
    /// PrepareCoreAsync while the gate is held.
    /// </summary>
    private readonly Func<RuntimeShortcutBinding, RuntimeShortcutBinding, IAgentInputMonitorBackend> createBackend;

    public AgentInputMonitor()
        : this((binding, region) => new WinRtAgentInputMonitorBackend(binding, region))
    {
    }

    /// <summary>
    /// This factory ignores the region binding, but a change in that binding still forces a new
    /// backend in PrepareCoreAsync.
    /// </summary>
    internal AgentInputMonitor(Func<RuntimeShortcutBinding, IAgentInputMonitorBackend> createBackend)
        : this((binding, _) => createBackend(binding))
    {
    }

    internal AgentInputMonitor(Func<RuntimeShortcutBinding, RuntimeShortcutBinding, IAgentInputMonitorBackend> createBackend)
    {
        this.createBackend = createBackend ?? throw new ArgumentNullException(nameof(createBackend));
    }

    /// <summary>
    /// Guards every mutable field below; the relay handlers read state under it but raise their
    /// events after releasing it.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// The Chromium window whose top edge the Region shortcut keeps following —
    /// resent after the backend is torn down and recreated (a re-PREPARE or a
    /// Shortcut Settings change), so the edge never goes stale.
    /// </summary>
    private long shortcutTarget = -1;

    private IAgentInputMonitorBackend? backend;
    private RuntimeShortcutBinding shortcut;
    private RuntimeShortcutBinding regionShortcut;
    /// <summary>
    /// Cached so that a recreated backend can be given the current overlay before it starts.
    /// </summary>
    private RuntimeOverlayState? overlay;
    /// <summary>
    /// The newest epoch seen. PrepareCoreAsync requires a strictly larger value, while SetAccepting
    /// also accepts an equal one.
    /// </summary>
    private long epoch;
    /// <summary>
    /// Cleared by every prepare and by Dispose; while false, all four relay handlers drop their
    /// events.
    /// </summary>
    private bool accepting;
    private bool disposed;

    public event Action<AgentTriggerEvent>? Triggered;

    public event Action<AgentTriggerEvent>? RegionTriggered;

    public event Action<AgentRegionEvent>? RegionSelectionRequested;

    public event Action<long>? OverlayCloseRequested;

    public void SetOverlay(RuntimeOverlayState? state)
    {
        lock (gate)
        {
            overlay = state;
            // With no backend yet, the state is only cached and reaches the next backend in
            // PrepareCoreAsync.
            backend?.SetOverlay(state);
        }
    }

    /// <summary>
    /// The Chromium window the shortcut monitor should anchor the Region top
    /// edge to, announced by the companion before it shows the overlay (the
    /// window handle is process-scoped, so it comes as a message rather than
    /// being derived here). Survives backend recreation.
    /// </summary>
    public void SetShortcutTarget(long window)
    {
        lock (gate)
        {
            shortcutTarget = window;
            backend?.SetShortcutTarget(window);
        }
    }

    public long CurrentAcceptingEpoch
    {
        get
        {
            lock (gate)
            {
                // Zero means "not accepting". For example, after PrepareAsync(4) it reads 0 until
                // SetAccepting(4, true), and then it reads 4.
                return accepting && !disposed ? epoch : 0;
            }
        }
    }

    /// <summary>
    /// With a single binding, the same binding also serves as the region shortcut.
    /// </summary>
    public ValueTask<bool> PrepareAsync(
        long nextEpoch,
        RuntimeShortcutBinding nextShortcut,
        CancellationToken cancellationToken)
        => PrepareCoreAsync(nextEpoch, nextShortcut, cancellationToken, nextShortcut);

    public ValueTask<bool> PrepareAsync(
        long nextEpoch,
        RuntimeShortcutBinding nextShortcut,
        RuntimeShortcutBinding nextRegionShortcut,
        CancellationToken cancellationToken)
        => PrepareCoreAsync(nextEpoch, nextShortcut, cancellationToken, nextRegionShortcut);

    private ValueTask<bool> PrepareCoreAsync(
        long nextEpoch,
        RuntimeShortcutBinding nextShortcut,
        CancellationToken cancellationToken,
        RuntimeShortcutBinding nextRegionShortcut)
    {
        // Cancellation is checked only once, before the lock; no later step observes the token.
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            // For example, with epoch 5, PrepareAsync(5) or PrepareAsync(3) returns false and
            // changes nothing, while PrepareAsync(6) goes ahead.
            if (disposed || nextEpoch <= epoch)
                return ValueTask.FromResult(false);

            // Acceptance stays off after any prepare that gets past the epoch check, including one
            // that fails below, so SetAccepting must follow to resume delivery.
            accepting = false;
            backend?.SetRegionSelectionEnabled(false);
            // A new backend is built when none exists or when either binding compares unequal to
            // the one in use; otherwise the current backend is reused.
            if (backend is null || shortcut != nextShortcut || regionShortcut != nextRegionShortcut)
            {
                var next = createBackend(nextShortcut, nextRegionShortcut);
                // Handlers are attached before Start so that no event raised during startup is
                // lost.
                next.Triggered += OnTriggered;
                next.RegionTriggered += OnRegionTriggered;
                next.RegionSelectionRequested += OnRegionSelectionRequested;
                next.OverlayCloseRequested += OnOverlayCloseRequested;
                try
                {
                    // The cached overlay and target are replayed before Start so the new backend
                    // begins with current state.
                    next.SetOverlay(overlay);
                    next.SetShortcutTarget(shortcutTarget);
                    next.Start();
                    // A Start that returns without running is turned into an exception so that it
                    // takes the same cleanup path as a throwing Start.
                    if (!next.IsRunning)
                        throw new InvalidOperationException("The Agent input monitor did not start.");
                }
                catch
                {
                    // The half-built backend is detached and disposed. The old backend, the
                    // bindings and the epoch stay as they were, so the call reports false.
                    next.Triggered -= OnTriggered;
                    next.RegionTriggered -= OnRegionTriggered;
                    next.RegionSelectionRequested -= OnRegionSelectionRequested;
                    next.OverlayCloseRequested -= OnOverlayCloseRequested;
                    next.Dispose();
                    return ValueTask.FromResult(false);
                }

                // The old backend is torn down only after its replacement is running, so a failed
                // replacement never leaves the monitor without one.
                DisposeBackend();
                backend = next;
                shortcut = nextShortcut;
                regionShortcut = nextRegionShortcut;
            }
            else if (!backend.IsRunning)
            {
                // Same bindings: the existing backend is restarted if it had stopped.
                backend.Start();
            }

            // The epoch advances even when the reused backend failed to restart; the result then
            // reports false, and a retry needs a larger epoch.
            epoch = nextEpoch;
            return ValueTask.FromResult(backend.IsRunning);
        }
    }

    public bool SetAccepting(long nextEpoch, bool accepting)
    {
        lock (gate)
        {
            // Rejected with no running backend, so PrepareAsync must succeed first. An equal epoch
            // is allowed, so PrepareAsync(7) followed by SetAccepting(7, true) works.
            if (disposed || backend is null || !backend.IsRunning || nextEpoch < epoch)
                return false;

            epoch = nextEpoch;
            this.accepting = accepting;
            // Region selection in the backend follows the accepting flag.
            backend.SetRegionSelectionEnabled(accepting);
            return true;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeated calls do nothing; every later prepare or SetAccepting call returns false.
            if (disposed)
                return;

            disposed = true;
            accepting = false;
            DisposeBackend();
        }
    }

    /// <summary>
    /// Reads the epoch under the gate, then raises the event outside it, so subscribers run without
    /// holding the lock.
    /// </summary>
    private void OnTriggered(AgentNativeTrigger trigger)
    {
        long triggerEpoch;
        lock (gate)
        {
            if (disposed || !accepting)
                return;

            triggerEpoch = epoch;
        }

        Triggered?.Invoke(new AgentTriggerEvent(
            triggerEpoch,
            trigger.PointerX,
            trigger.PointerY,
            trigger.TriggerQpc,
            trigger.QpcFrequency,
            trigger.ForegroundProcessId,
            trigger.MonitorHandle,
            trigger.Dpi));
    }

    /// <summary>
    /// Must run with the gate held. Handlers are detached before Stop so that events fired while
    /// the backend shuts down are not relayed.
    /// </summary>
    private void DisposeBackend()
    {
        if (backend is null)
            return;

        backend.Triggered -= OnTriggered;
        backend.RegionTriggered -= OnRegionTriggered;
        backend.RegionSelectionRequested -= OnRegionSelectionRequested;
        backend.OverlayCloseRequested -= OnOverlayCloseRequested;
        backend.Stop();
        backend.Dispose();
        backend = null;
    }

    private void OnRegionSelectionRequested(AgentRegionEvent region)
    {
        long gestureEpoch;
        lock (gate)
        {
            if (disposed || !accepting)
                return;

            gestureEpoch = epoch;
        }

        // Stamp the pump's active trigger epoch (a backend does not know it).
        RegionSelectionRequested?.Invoke(region with { Epoch = gestureEpoch });
    }

    private void OnOverlayCloseRequested(long visualGeneration)
    {
        lock (gate)
        {
            // Forwarded only for the overlay currently shown. For example, with VisualGeneration 3
            // cached, a close request for generation 2 is dropped, as is any request after
            // SetOverlay(null).
            if (disposed || !accepting || overlay is not { } current || current.VisualGeneration != visualGeneration)
                return;
        }

        OverlayCloseRequested?.Invoke(visualGeneration);
    }

    /// <summary>
    /// Same gating and epoch stamping as OnTriggered, but raised on RegionTriggered.
    /// </summary>
    private void OnRegionTriggered(AgentNativeTrigger trigger)
    {
        long triggerEpoch;
        lock (gate)
        {
            if (disposed || !accepting)
                return;

            triggerEpoch = epoch;
        }

        RegionTriggered?.Invoke(new AgentTriggerEvent(
            triggerEpoch,
            trigger.PointerX,
            trigger.PointerY,
            trigger.TriggerQpc,
            trigger.QpcFrequency,
            trigger.ForegroundProcessId,
            trigger.MonitorHandle,
            trigger.Dpi));
    }
}

/// <summary>
/// The contract a session driver uses to arm the monitor for an epoch and then toggle acceptance.
/// </summary>
internal interface IAgentTriggerEndpoint
{
    ValueTask<bool> PrepareAsync(
        long epoch,
        RuntimeShortcutBinding shortcut,
        CancellationToken cancellationToken);

    bool SetAccepting(long epoch, bool accepting);

    /// <summary>
    /// By default the region shortcut is ignored; AgentInputMonitor provides its own implementation
    /// that uses it.
    /// </summary>
    ValueTask<bool> PrepareAsync(
        long epoch,
        RuntimeShortcutBinding shortcut,
        RuntimeShortcutBinding regionShortcut,
        CancellationToken cancellationToken)
        => PrepareAsync(epoch, shortcut, cancellationToken);

    void SetShortcutTarget(long window) { }
}

internal sealed partial class WinRtAgentInputMonitorBackend : IAgentInputMonitorBackend
{
    /// <summary>
    /// RuntimeShortcutKind.Combination maps to a key chord; every other kind maps to a side button,
    /// for both bindings.
    /// </summary>
    public WinRtAgentInputMonitorBackend(RuntimeShortcutBinding shortcut, RuntimeShortcutBinding regionShortcut)
    {
        monitor = new NativePlatformService().CreateInputMonitorForShortcuts(
            shortcut.Kind == RuntimeShortcutKind.Combination
                ? QuavoLio.Native.ShortcutKind.KeyChord
                : QuavoLio.Native.ShortcutKind.SideButton,
            shortcut.ScanCode,
            shortcut.Modifiers,
            regionShortcut.Kind == RuntimeShortcutKind.Combination
                ? QuavoLio.Native.ShortcutKind.KeyChord
                : QuavoLio.Native.ShortcutKind.SideButton,
            regionShortcut.ScanCode,
            regionShortcut.Modifiers);
        // The handlers are detached again in Dispose.
        monitor.Triggered += OnTriggered;
        monitor.RegionTriggered += OnRegionTriggered;
        monitor.RegionSelectionRequested += OnRegionSelectionRequested;
        monitor.OverlayInteractionRequested += OnOverlayInteractionRequested;
    }

    public event Action<AgentNativeTrigger>? Triggered;

    public event Action<AgentNativeTrigger>? RegionTriggered;

    public event Action<AgentRegionEvent>? RegionSelectionRequested;

    public event Action<long>? OverlayCloseRequested;

    public bool IsRunning => monitor.IsRunning;

    public void Start() => monitor.Start();

    public void Stop() => monitor.Stop();

    public void SetRegionSelectionEnabled(bool enabled) => monitor.SetRegionSelectionEnabled(enabled);

    public void SetShortcutTarget(long window) => monitor.SetShortcutTarget(window);

    public void SetOverlay(RuntimeOverlayState? state)
    {
        // A null state clears the overlay in the native monitor instead of setting bounds.
        if (state is { } overlay)
        {
            monitor.SetOverlayBounds(
                overlay.VisualGeneration,
                overlay.Left,
                overlay.Top,
                overlay.Width,
                overlay.Height,
                overlay.Dpi,
                overlay.AnchoredBelow);
        }
        else
        {
            monitor.ClearOverlay();
        }
    }

    /// <summary>
    /// Detaches the relay handlers and stops the monitor; nothing is raised after this.
    /// </summary>
    public void Dispose()
    {
        monitor.Triggered -= OnTriggered;
        monitor.RegionTriggered -= OnRegionTriggered;
        monitor.RegionSelectionRequested -= OnRegionSelectionRequested;
        monitor.OverlayInteractionRequested -= OnOverlayInteractionRequested;
        monitor.Stop();
    }

    private void OnTriggered(QuavoLio.Native.InputMonitor sender, QuavoLio.Native.TriggerEventArgs args)
        => Triggered?.Invoke(new AgentNativeTrigger(
            args.PointerX,
            args.PointerY,
            args.TriggerQpc,
            args.QpcFrequency,
            args.ForegroundProcessId,
            args.MonitorHandle,
            args.Dpi));

    private void OnRegionSelectionRequested(QuavoLio.Native.InputMonitor sender, QuavoLio.Native.RegionSelectionEventArgs args)
    {
        // Pressed maps to Armed, and any phase not listed also falls back to Armed. Epoch is left
        // at zero for AgentInputMonitor to stamp.
        RegionSelectionRequested?.Invoke(new AgentRegionEvent(new RuntimeRegionGesture(
            args.Phase switch
            {
                QuavoLio.Native.RegionSelectionPhase.Pressed => RuntimeRegionPhase.Armed,
                QuavoLio.Native.RegionSelectionPhase.Began => RuntimeRegionPhase.Began,
                QuavoLio.Native.RegionSelectionPhase.Changed => RuntimeRegionPhase.Changed,
                QuavoLio.Native.RegionSelectionPhase.Completed => RuntimeRegionPhase.Completed,
                QuavoLio.Native.RegionSelectionPhase.Cancelled => RuntimeRegionPhase.Cancelled,
                _ => RuntimeRegionPhase.Armed,
            },
            args.StartX,
            args.StartY,
            args.CurrentX,
            args.CurrentY,
            args.TimestampMs)));
    }

    private void OnOverlayInteractionRequested(QuavoLio.Native.InputMonitor sender, QuavoLio.Native.OverlayInteractionEventArgs args)
    {
        // Only Close interactions are forwarded; every other kind is dropped here.
        if (args.Kind == OverlayInteractionKind.Close)
            OverlayCloseRequested?.Invoke(args.Generation);
    }

    private void OnRegionTriggered(QuavoLio.Native.InputMonitor sender, QuavoLio.Native.TriggerEventArgs args)
        => RegionTriggered?.Invoke(new AgentNativeTrigger(
            args.PointerX,
            args.PointerY,
            args.TriggerQpc,
            args.QpcFrequency,
            args.ForegroundProcessId,
            args.MonitorHandle,
            args.Dpi));
}

/// <summary>
/// The event consumers receive: the epoch plus the pointer position, the QPC timestamp and
/// frequency, the foreground process, the monitor handle and the DPI, copied from the native
/// trigger.
/// </summary>
internal readonly record struct AgentTriggerEvent(
    long Epoch,
    int PointerX,
    int PointerY,
    long TriggerQpc,
    long QpcFrequency,
    uint ForegroundProcessId,
    long MonitorHandle,
    uint Dpi);

/// <summary>
/// Epoch defaults to zero because a backend cannot know it; AgentInputMonitor supplies it with a
/// with-expression.
/// </summary>
internal readonly record struct AgentRegionEvent(RuntimeRegionGesture Gesture, long Epoch = 0);
