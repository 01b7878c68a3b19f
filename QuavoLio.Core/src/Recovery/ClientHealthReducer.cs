/*
 * Combines per-subsystem health signals and three control flags (safe mode, authentication
 * required, paused) into a single user-facing ClientHealthState. Signals and flag changes carry
 * sequence numbers, and stale or repeated ones are dropped. Each accepted change re-derives the
 * state by a fixed priority and raises StateChanged only when the state actually differs. A
 * Recovering status is shown only after it has lasted RecoveryVisibilityDelay: a one-shot timer is
 * tagged with a version number, and any change that cancels the timer bumps that number so a late
 * callback does nothing. Timer disposal and event invocation happen after the lock is released.
 */
namespace QuavoLio.Core.Recovery;

public sealed record ClientHealthState(
    ClientHealthKind Kind,
    string Title,
    string Detail,
    ClientHealthAction Action);

public sealed record ClientHealthSubsystemState(
    ClientHealthSubsystem Subsystem,
    ClientHealthStatus Status,
    ClientHealthFailureCategory? FailureCategory);

public sealed class ClientHealthReducer : IDisposable
{
    private enum Control
    {
        SafeMode,
        AuthenticationRequired,
        Paused
    }

    /// <summary>
    /// Holds the latest accepted signal for one subsystem; Sequence is what later signals are
    /// compared against.
    /// </summary>
    private sealed record SubsystemEntry(
        long Sequence,
        ClientHealthStatus Status,
        ClientHealthFailureCategory? FailureCategory);

    /// <summary>
    /// Passed to the static timer callback so it can reach the reducer and prove it still belongs
    /// to the current timer.
    /// </summary>
    private sealed record RecoveryTimerState(ClientHealthReducer Reducer, long Version);

    /// <summary>
    /// A subsystem that leaves Recovering within this delay never surfaces as the Recovering state.
    /// </summary>
    public static readonly TimeSpan RecoveryVisibilityDelay = TimeSpan.FromMilliseconds(750);

    private readonly object gate = new();
    private readonly TimeProvider timeProvider;
    private readonly Dictionary<ClientHealthSubsystem, SubsystemEntry> entries = new();
    private ITimer? recoveryTimer;
    /// <summary>
    /// Incremented whenever a pending timer is invalidated; a callback whose captured version
    /// differs is ignored.
    /// </summary>
    private long recoveryTimerVersion;
    private bool safeMode;
    private bool authenticationRequired;
    private bool paused;
    /// <summary>
    /// Set only by the timer callback, and cleared once no subsystem reports Recovering.
    /// </summary>
    private bool recoveringVisible;
    private bool disposed;
    private ClientHealthState state = StateFor(ClientHealthKind.Ready);
    /// <summary>
    /// Starting at -1 lets the first control update with sequence 0 pass the staleness check,
    /// because SetControl rejects negative sequences.
    /// </summary>
    private long safeModeSequence = -1;
    private long authenticationSequence = -1;
    private long pausedSequence = -1;

    public ClientHealthReducer(TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event Action<ClientHealthState>? StateChanged;

    public ClientHealthState State
    {
        get
        {
            lock (gate)
                return this.state;
        }
    }

    public IReadOnlyList<ClientHealthSubsystemState> SubsystemStates
    {
        get
        {
            lock (gate)
            {
                // Ordered by the subsystem enum and copied to an array, so callers get a stable
                // snapshot taken under the lock.
                return this.entries.OrderBy(entry => entry.Key)
                    .Select(entry => new ClientHealthSubsystemState(
                        entry.Key,
                        entry.Value.Status,
                        entry.Value.FailureCategory))
                    .ToArray();
            }
        }
    }

    public void Report(ClientHealthSignal signal)
    {
        ArgumentNullException.ThrowIfNull(signal);

        ITimer? timerToDispose;
        ClientHealthState? changedState;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            // A lower sequence is dropped. An equal sequence is dropped only when status and
            // category are unchanged. For example, with Failed at sequence 5 stored, sequence 4 is
            // ignored, while Recovering at sequence 5 replaces it.
            if (this.entries.TryGetValue(signal.Subsystem, out var existing)
                && (signal.Sequence < existing.Sequence
                    || (signal.Sequence == existing.Sequence
                        && signal.Status == existing.Status
                        && signal.FailureCategory == existing.FailureCategory)))
                return;

            this.entries[signal.Subsystem] = new SubsystemEntry(
                signal.Sequence, signal.Status, signal.FailureCategory);
            // The timer runs before the state is derived so that recoveringVisible is already
            // cleared when the last Recovering entry goes away.
            timerToDispose = this.UpdateRecoveryTimer();
            changedState = this.UpdateState();
        }

        // Done after the lock is released, so disposal and subscriber code never run while gate is
        // held.
        timerToDispose?.Dispose();
        this.Notify(changedState);
    }

    public void SetSafeMode(bool value, long sequence)
    {
        this.SetControl(value, sequence, Control.SafeMode);
    }

    public void SetAuthenticationRequired(bool value, long sequence)
    {
        this.SetControl(value, sequence, Control.AuthenticationRequired);
    }

    public void SetPaused(bool value, long sequence)
    {
        this.SetControl(value, sequence, Control.Paused);
    }

    public void Dispose()
    {
        ITimer? timer;
        lock (gate)
        {
            if (this.disposed)
                return;

            this.disposed = true;
            // Bumping the version makes any callback that is already running return at its version
            // check.
            this.recoveryTimerVersion++;
            timer = this.recoveryTimer;
            this.recoveryTimer = null;
        }

        timer?.Dispose();
    }

    private void SetControl(bool value, long sequence, Control control)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        ClientHealthState? changedState;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            // The ref locals let one code path read and write whichever sequence/value field pair
            // the control selects.
            ref var currentSequence = ref this.SequenceFor(control);
            ref var currentValue = ref this.ValueFor(control);
            // Same staleness rule as Report: an older sequence, or the same sequence with the same
            // value, changes nothing.
            if (sequence < currentSequence || (sequence == currentSequence && value == currentValue))
                return;

            currentSequence = sequence;
            currentValue = value;
            changedState = this.UpdateState();
        }

        this.Notify(changedState);
    }

    private ref long SequenceFor(Control control)
    {
        switch (control)
        {
            case Control.SafeMode:
                return ref this.safeModeSequence;
            case Control.AuthenticationRequired:
                return ref this.authenticationSequence;
            case Control.Paused:
                return ref this.pausedSequence;
            default:
                throw new ArgumentOutOfRangeException(nameof(control));
        }
    }

    private ref bool ValueFor(Control control)
    {
        switch (control)
        {
            case Control.SafeMode:
                return ref this.safeMode;
            case Control.AuthenticationRequired:
                return ref this.authenticationRequired;
            case Control.Paused:
                return ref this.paused;
            default:
                throw new ArgumentOutOfRangeException(nameof(control));
        }
    }

    /// <summary>
    /// Starts the delay timer when Recovering first appears and cancels everything when it
    /// disappears. Any timer it detaches is returned so the caller can dispose it outside the lock.
    /// </summary>
    private ITimer? UpdateRecoveryTimer()
    {
        var hasRecovering = this.entries.Values.Any(entry => entry.Status == ClientHealthStatus.Recovering);

        // A new timer starts only if none is pending and Recovering is not already shown, so
        // repeated Recovering signals do not restart the delay.
        if (hasRecovering && this.recoveryTimer is null && !this.recoveringVisible)
        {
            var version = ++this.recoveryTimerVersion;
            this.recoveryTimer = this.timeProvider.CreateTimer(
                static callbackState =>
                {
                    var timerState = (RecoveryTimerState)callbackState!;
                    timerState.Reducer.ShowRecovering(timerState.Version);
                },
                new RecoveryTimerState(this, version),
                RecoveryVisibilityDelay,
                Timeout.InfiniteTimeSpan);
            return null;
        }

        // Both the pending timer and the shown flag are cleared. Bumping the version also defeats
        // a callback that has fired but is still waiting for the lock.
        if (!hasRecovering)
        {
            this.recoveringVisible = false;
            this.recoveryTimerVersion++;
            var timer = this.recoveryTimer;
            this.recoveryTimer = null;
            return timer;
        }

        return null;
    }

    private void ShowRecovering(long version)
    {
        ITimer? timerToDispose;
        ClientHealthState? changedState;
        lock (gate)
        {
            // Drops callbacks from cancelled timers or from after Dispose.
            if (this.disposed || version != this.recoveryTimerVersion)
                return;

            timerToDispose = this.recoveryTimer;
            this.recoveryTimer = null;
            if (!this.entries.Values.Any(entry => entry.Status == ClientHealthStatus.Recovering))
                return;

            // The flag stays set until UpdateRecoveryTimer sees no Recovering entries, so later
            // signals do not hide it again while any subsystem is still recovering.
            this.recoveringVisible = true;
            changedState = this.UpdateState();
        }

        timerToDispose?.Dispose();
        this.Notify(changedState);
    }

    private ClientHealthState? UpdateState()
    {
        // StateFor builds fresh records, and record equality compares values, so an unchanged kind
        // yields null and no event.
        var next = StateFor(this.DeriveKind());
        if (next == this.state)
            return null;

        this.state = next;
        return next;
    }

    /// <summary>
    /// Checked in priority order, and the first match wins. With paused set and a subsystem Failed
    /// as Offline, the result is Offline. Recovering outranks Paused but is outranked by every
    /// failure.
    /// </summary>
    private ClientHealthKind DeriveKind()
    {
        if (this.safeMode)
            return ClientHealthKind.SafeMode;
        // Authentication is required either by the control flag or by any subsystem failing with
        // that category.
        if (this.authenticationRequired || this.HasFailure(ClientHealthFailureCategory.AuthenticationRequired))
            return ClientHealthKind.AuthenticationRequired;
        if (this.HasFailure(ClientHealthFailureCategory.CaptureUnavailable))
            return ClientHealthKind.CaptureUnavailable;
        if (this.HasFailure(ClientHealthFailureCategory.HookUnavailable))
            return ClientHealthKind.HookUnavailable;
        if (this.HasFailure(ClientHealthFailureCategory.SettingsNeedsAttention))
            return ClientHealthKind.SettingsNeedsAttention;
        if (this.HasFailure(ClientHealthFailureCategory.Offline))
            return ClientHealthKind.Offline;
        if (this.recoveringVisible)
            return ClientHealthKind.Recovering;
        if (this.paused)
            return ClientHealthKind.Paused;
        return ClientHealthKind.Ready;
    }

    private bool HasFailure(ClientHealthFailureCategory category)
    {
        // Only Failed entries count, so a Failed entry with a null category matches no category
        // here.
        return this.entries.Values.Any(entry =>
            entry.Status == ClientHealthStatus.Failed && entry.FailureCategory == category);
    }

    private void Notify(ClientHealthState? changedState)
    {
        if (changedState is not null)
            this.StateChanged?.Invoke(changedState);
    }

    private static ClientHealthState StateFor(ClientHealthKind kind)
    {
        // Each kind maps to a fixed title, detail and suggested action; an undefined kind throws.
        return kind switch
        {
            ClientHealthKind.SafeMode => new(
                kind,
                "Safe Mode",
                "QuavoLio started in Safe Mode after repeated startup failures.",
                ClientHealthAction.None),
            ClientHealthKind.AuthenticationRequired => new(
                kind,
                "Sign in required",
                "Lookup remains off while the account is signed out.",
                ClientHealthAction.SignIn),
            ClientHealthKind.CaptureUnavailable => new(
                kind,
                "Screen capture unavailable",
                "Windows could not capture the screen.",
                ClientHealthAction.RetryCapture),
            ClientHealthKind.HookUnavailable => new(
                kind,
                "Shortcut unavailable",
                "Windows could not install the lookup shortcut.",
                ClientHealthAction.RetryShortcut),
            ClientHealthKind.SettingsNeedsAttention => new(
                kind,
                "Settings need attention",
                "Review Settings before lookup can continue.",
                ClientHealthAction.ReviewSettings),
            ClientHealthKind.Offline => new(
                kind,
                "Connection unavailable",
                "QuavoLio cannot reach the lookup service.",
                ClientHealthAction.RunTestLookup),
            ClientHealthKind.Recovering => new(
                kind,
                "Restoring lookup",
                "Restoring screen capture and the lookup shortcut.",
                ClientHealthAction.None),
            ClientHealthKind.Paused => new(
                kind,
                "Lookup paused",
                "Screen capture and lookup hooks are stopped.",
                ClientHealthAction.Resume),
            ClientHealthKind.Ready => new(
                kind,
                "Lookup active",
                "The lookup shortcut is ready in the background.",
                ClientHealthAction.None),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }
}
