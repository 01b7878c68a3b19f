/*
 * Tracks each session in two dictionaries guarded by one lock. `states` holds the phase object,
 * and `records` holds the running agent, its user SID, descriptor, ownership epoch and last health
 * report. StartAsync moves a session from launch through a readiness handshake to a stored record.
 * Stop, crash detection, session changes and Dispose all end an agent through RemoveLocked.
 * Operations on a running agent first check that the caller's user SID matches the record's, so
 * another user in the same session is refused. Launch, readiness wait, session-user lookup and
 * liveness test are injected delegates.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Service;

/// <summary>
/// Starts, tracks and stops the elevated agent of each interactive session, for the user of that
/// session only, and applies session changes to it.
/// </summary>
internal sealed class CompatibilitySessionLifecycle : IDisposable
{
    /// <summary>
    /// When no readiness arrives within 15 seconds, the linked token cancels the wait and the start
    /// fails as IncompleteReadiness.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// 0x01|0x08 = 0x09; both bits must be set in the agent's report.
    /// </summary>
    private const RuntimeReadinessFlags RequiredReadiness = RuntimeReadinessFlags.RuntimeEndpoint | RuntimeReadinessFlags.TriggerEndpoint;
    private readonly Func<int, string, CompatibilityAgentLaunchResult> launch;
    private readonly Func<int, string, string, CancellationToken, Task<RuntimeReadiness>> awaitReadiness;
    private readonly Func<int, string?> readSessionUser;
    private readonly Func<CompatibilityAgentProcess, bool> isRunning;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// The gate guards both dictionaries and the state objects. It is never held across an await:
    /// StartAsync releases it during launch and the readiness wait.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<int, CompatibilitySessionState> states = new();
    private readonly Dictionary<int, CompatibilitySessionRecord> records = new();
    /// <summary>
    /// Cancelled by Dispose. This aborts pending readiness waits, and on a second Dispose the
    /// method returns early.
    /// </summary>
    private readonly CancellationTokenSource disposing = new();

    public CompatibilitySessionLifecycle()
        : this(new CompatibilityAgentLauncher().Launch, AwaitReadinessAsync, ReadSessionUser, process => process.IsRunning)
    {
    }

    internal CompatibilitySessionLifecycle(
        Func<int, string, CompatibilityAgentLaunchResult> launch,
        Func<int, string, string, CancellationToken, Task<RuntimeReadiness>> awaitReadiness,
        Func<int, string?> readSessionUser,
        Func<CompatibilityAgentProcess, bool> isRunning,
        TimeProvider? timeProvider = null)
    {
        this.launch = launch;
        this.awaitReadiness = awaitReadiness;
        this.readSessionUser = readSessionUser;
        this.isRunning = isRunning;
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public CompatibilityStatus GetStatus(CompatibilityCaller caller)
    {
        lock (gate)
        {
            // The crash check runs first, so an agent that has exited is removed before the phase
            // is read.
            RemoveCrashedAgentLocked(caller.SessionId);
            var state = State(caller.SessionId);
            var value = state.Phase switch
            {
                CompatibilitySessionPhase.On or CompatibilitySessionPhase.Stopping => AdministratorCompatibilityState.On,
                CompatibilitySessionPhase.RepairRequired => AdministratorCompatibilityState.RepairRequired,
                CompatibilitySessionPhase.Unavailable => AdministratorCompatibilityState.UnavailableForAccount,
                _ => AdministratorCompatibilityState.Off
            };
            // The boolean is true for On (Stopping counts as On) and for Off, and false for
            // RepairRequired and UnavailableForAccount.
            return new CompatibilityStatus(value, value is AdministratorCompatibilityState.On or AdministratorCompatibilityState.Off,
                CompatibilityProtocol.Version, state.AgentProcessId);
        }
    }

    /// <summary>Starts the caller's agent and waits for its readiness; null when it runs.</summary>
    public async Task<CompatibilityErrorCode?> StartAsync(CompatibilityCaller caller, CancellationToken cancellationToken)
    {
        CompatibilitySessionState state;
        lock (gate)
        {
            RemoveCrashedAgentLocked(caller.SessionId);
            state = State(caller.SessionId);
            // If the session is already On, the start succeeds only for the owning user; another
            // user in the same session gets CrossSession.
            if (state.Phase == CompatibilitySessionPhase.On) return OwnedBy(caller) ? null : CompatibilityErrorCode.CrossSession;
            // TryBeginStart is claimed under the lock. If it refuses, the phase picks the error:
            // RepairRequired or UnavailableForAccount, and InvalidRequest for any other phase.
            if (!state.TryBeginStart()) return Refusal(state.Phase);
        }
        Log(caller.SessionId, CompatibilityLifecycleTransition.AgentStarting, CompatibilityFailureReason.None);
        // The 32-hex-digit GUID names the readiness pipe, and later is parsed back into the
        // descriptor's id.
        var nonce = Guid.NewGuid().ToString("N");
        // The wait ends on the request's cancellation, on Dispose, or after ReadyTimeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposing.Token);
        linked.CancelAfter(ReadyTimeout);
        // The readiness pipe exists before the agent starts, so the agent always finds it.
        var readiness = awaitReadiness(caller.SessionId, nonce, caller.UserSid, linked.Token);
        var result = launch(caller.SessionId, nonce);
        // The launch counts only if it succeeded and the agent's user SID equals the caller's in
        // an ordinal compare.
        if (!result.Succeeded || !string.Equals(result.UserSid, caller.UserSid, StringComparison.Ordinal))
        {
            result.Process?.Stop();
            result.Process?.Dispose();
            linked.Cancel();
            // The cancelled readiness task's exception is observed here, so it is not left
            // unobserved.
            _ = readiness.ContinueWith(static task => _ = task.Exception, TaskScheduler.Default);
            // A successful launch under the wrong user gives CrossSession. A failed launch maps
            // its decision: for example, UntrustedPublisher gives RepairRequired.
            var error = result.Succeeded ? CompatibilityErrorCode.CrossSession : Refusal(result.Decision);
            lock (gate)
            {
                // RepairRequired and UnavailableForAccount are marked on the captured state
                // object. Any other error replaces that state with a new one.
                if (error == CompatibilityErrorCode.RepairRequired) state.MarkRepairRequired();
                else if (error == CompatibilityErrorCode.UnavailableForAccount) state.MarkUnavailable();
                else states[caller.SessionId] = new CompatibilitySessionState();
            }
            Log(caller.SessionId, CompatibilityLifecycleTransition.AgentStopped,
                result.Succeeded ? CompatibilityFailureReason.IdentityMismatch : CompatibilityFailureReason.None);
            return error;
        }
        var process = result.Process!;
        RuntimeReadiness? ready = null;
        try
        {
            // Cancellation, IO and protocol failures leave ready null, which is refused below.
            ready = await readiness.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or CompatibilityProtocolException)
        {
        }
        lock (gate)
        {
            // The start is refused if readiness is missing, the revision is not 4, a Bridge bit is
            // absent, a required readiness bit is absent, or the state refuses the process id. For
            // example, capabilities 0x07 give 0x07 & 0x27 = 0x07, not 0x27, because Ownership is
            // missing.
            if (ready is not { } value || value.RuntimeRevision != RuntimeProtocol.Version ||
                (value.Capabilities & RuntimeCapabilities.Bridge) != RuntimeCapabilities.Bridge ||
                (value.Flags & RequiredReadiness) != RequiredReadiness || !state.TryMarkReady(process.ProcessId))
            {
                process.Stop();
                process.Dispose();
                // Every one of these failures gives InvalidRequest and is logged as
                // IncompleteReadiness.
                states[caller.SessionId] = new CompatibilitySessionState();
                Log(caller.SessionId, CompatibilityLifecycleTransition.AgentStopped, CompatibilityFailureReason.IncompleteReadiness);
                return CompatibilityErrorCode.InvalidRequest;
            }
            // The record starts at epoch 0 with ownership uncommitted, so the first commit needs
            // an epoch of at least 1.
            records[caller.SessionId] = new CompatibilitySessionRecord(caller.SessionId, caller.UserSid, process,
                new RuntimeDescriptor(value.RuntimeRevision, value.Capabilities, process.ProcessId, caller.SessionId, Guid.ParseExact(nonce, "N")),
                value.Capabilities, 0, false, timeProvider.GetUtcNow());
        }
        Log(caller.SessionId, CompatibilityLifecycleTransition.AgentReady, CompatibilityFailureReason.None);
        return null;
    }

    public CompatibilityErrorCode? Stop(CompatibilityCaller caller)
    {
        lock (gate)
        {
            var state = State(caller.SessionId);
            // Stopping a session that is Off succeeds as a no-op. Unlike the status and start
            // paths, no crash check runs first.
            if (state.Phase == CompatibilitySessionPhase.Off) return null;
            // A non-owner gets CrossSession while the session is On; in any other phase it gets
            // the phase's refusal.
            if (!OwnedBy(caller)) return state.Phase == CompatibilitySessionPhase.On ? CompatibilityErrorCode.CrossSession : Refusal(state.Phase);
            // The indexer cannot throw, because OwnedBy has just found this record.
            RemoveLocked(records[caller.SessionId], CompatibilityLifecycleTransition.AgentStopped, CompatibilityFailureReason.None);
            return null;
        }
    }

    public RuntimeDescriptor? GetDescriptor(CompatibilityCaller caller)
    {
        lock (gate) return OwnedBy(caller) ? records[caller.SessionId].Descriptor : null;
    }

    /// <summary>Trigger ownership moved to the agent (runtime) or back to the app (medium) in a newer epoch.</summary>
    public bool CommitOwnership(CompatibilityCaller caller, long epoch, bool runtime)
    {
        lock (gate)
        {
            // The epoch must strictly increase: with a stored epoch of 3, an epoch of 3 is refused
            // and 4 is accepted.
            if (!OwnedBy(caller) || records[caller.SessionId] is not { } record || epoch <= record.OwnershipEpoch) return false;
            // Runtime and medium commits advance the same epoch; a medium commit clears
            // OwnershipCommitted.
            records[caller.SessionId] = record with { OwnershipEpoch = epoch, OwnershipCommitted = runtime };
        }
        if (runtime) Log(caller.SessionId, CompatibilityLifecycleTransition.OwnershipCommitted, CompatibilityFailureReason.None);
        return true;
    }

    public bool ReportHealth(CompatibilityCaller caller, RuntimeReadiness readiness)
    {
        CompatibilitySessionRecord record;
        lock (gate)
        {
            if (!OwnedBy(caller)) return false;
            // Health replaces the capabilities and timestamp and keeps the epoch. The diagnostic
            // event is written outside the lock from this updated copy.
            record = records[caller.SessionId] = records[caller.SessionId] with
            {
                ReadyCapabilities = readiness.Capabilities,
                LastHealthUtc = timeProvider.GetUtcNow()
            };
        }
        CompatibilityDiagnosticEventSource.Log.RuntimeHealth(caller.SessionId, readiness.RuntimeRevision,
            (uint)readiness.Capabilities, record.OwnershipEpoch, record.OwnershipCommitted);
        return true;
    }

    /// <summary>Lock and disconnect stop trigger acceptance; logoff also ends the agent and returns ownership to the app.</summary>
    public void Suspend(int sessionId, bool releaseMediumOwnership)
    {
        lock (gate)
        {
            if (!records.TryGetValue(sessionId, out var record)) return;
            // The record's own SID is passed as both users, so the decision depends only on
            // whether this is a logoff or a lock.
            var kind = releaseMediumOwnership ? CompatibilitySessionChangeKind.Logoff : CompatibilitySessionChangeKind.Lock;
            Apply(record, CompatibilitySessionChangeCoordinator.Decide(kind, record.UserSid, record.UserSid), CompatibilityFailureReason.None);
        }
        Log(sessionId, CompatibilityLifecycleTransition.SessionSuspended, CompatibilityFailureReason.None);
    }

    /// <summary>A reconnect keeps the agent only for the same user.</summary>
    public void Resume(int sessionId)
    {
        lock (gate)
        {
            if (!records.TryGetValue(sessionId, out var record)) return;
            // The stored SID is compared with the session's current user, which is null when no
            // token is available. If that ends the agent, the stop is logged as IdentityMismatch.
            Apply(record, CompatibilitySessionChangeCoordinator.Decide(CompatibilitySessionChangeKind.ConsoleConnect, record.UserSid, readSessionUser(sessionId)),
                CompatibilityFailureReason.IdentityMismatch);
        }
        // Reached only when a record existed; without one the method returns inside the lock.
        Log(sessionId, CompatibilityLifecycleTransition.SessionReconnected, CompatibilityFailureReason.None);
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Cancelling `disposing` makes repeated calls return here.
            if (disposing.IsCancellationRequested) return;
            disposing.Cancel();
            // ToArray is needed because RemoveLocked deletes from `records` during the loop.
            foreach (var record in records.Values.ToArray())
            {
                RemoveLocked(record, CompatibilityLifecycleTransition.AgentStopped, CompatibilityFailureReason.None);
            }
        }
    }

    /// <summary>Applies a session change; <paramref name="terminationReason"/> is logged when it ends the agent.</summary>
    private void Apply(CompatibilitySessionRecord record, CompatibilitySessionChangeDecision decision, CompatibilityFailureReason terminationReason)
    {
        // Termination takes precedence. Stopping trigger acceptance keeps the agent and the epoch
        // but clears OwnershipCommitted.
        if (decision.TerminateAgent)
        {
            RemoveLocked(record, CompatibilityLifecycleTransition.AgentStopped, terminationReason);
        }
        else if (decision.StopTriggerAcceptance)
        {
            records[record.SessionId] = record with { OwnershipCommitted = false };
        }
    }

    /// <summary>
    /// Must run with the gate held. The record goes first, then the agent is stopped and disposed.
    /// If the state will not move to stopped, it is replaced with a new one.
    /// </summary>
    private void RemoveLocked(CompatibilitySessionRecord record, CompatibilityLifecycleTransition transition, CompatibilityFailureReason reason)
    {
        records.Remove(record.SessionId);
        var state = State(record.SessionId);
        state.TryBeginStop();
        record.Agent?.Stop();
        record.Agent?.Dispose();
        if (!state.TryMarkStopped()) states[record.SessionId] = new CompatibilitySessionState();
        Log(record.SessionId, transition, reason);
    }

    /// <summary>An agent that has exited is recorded as crashed, which turns its session Off.</summary>
    private void RemoveCrashedAgentLocked(int sessionId)
    {
        // Only a record with an agent that the injected test reports as not running is removed.
        if (records.TryGetValue(sessionId, out var record) && record.Agent is { } agent && !isRunning(agent))
        {
            RemoveLocked(record, CompatibilityLifecycleTransition.AgentCrashed, CompatibilityFailureReason.RuntimeDisconnected);
        }
    }

    private CompatibilitySessionState State(int sessionId)
    {
        // State objects are created on first use, so every session id read here has one
        // afterwards.
        if (!states.TryGetValue(sessionId, out var state)) states[sessionId] = state = new CompatibilitySessionState();
        return state;
    }

    /// <summary>
    /// Ownership means a record exists and its user SID matches the caller's exactly.
    /// </summary>
    private bool OwnedBy(CompatibilityCaller caller) =>
        records.TryGetValue(caller.SessionId, out var record) && string.Equals(record.UserSid, caller.UserSid, StringComparison.Ordinal);

    private static CompatibilityErrorCode Refusal(CompatibilitySessionPhase phase) => phase switch
    {
        CompatibilitySessionPhase.RepairRequired => CompatibilityErrorCode.RepairRequired,
        CompatibilitySessionPhase.Unavailable => CompatibilityErrorCode.UnavailableForAccount,
        _ => CompatibilityErrorCode.InvalidRequest
    };

    /// <summary>
    /// Any launch decision not listed maps to UnavailableForAccount.
    /// </summary>
    private static CompatibilityErrorCode Refusal(CompatibilityLaunchDecision decision) => decision switch
    {
        CompatibilityLaunchDecision.CrossSession => CompatibilityErrorCode.CrossSession,
        CompatibilityLaunchDecision.InvalidServiceIdentity or CompatibilityLaunchDecision.UnprotectedAgent
            or CompatibilityLaunchDecision.UntrustedPublisher => CompatibilityErrorCode.RepairRequired,
        CompatibilityLaunchDecision.DefaultDesktopUnavailable or CompatibilityLaunchDecision.InvalidSession => CompatibilityErrorCode.InvalidRequest,
        _ => CompatibilityErrorCode.UnavailableForAccount
    };

    private static void Log(int sessionId, CompatibilityLifecycleTransition transition, CompatibilityFailureReason reason) =>
        CompatibilityDiagnosticEventSource.Log.Lifecycle(sessionId, transition, reason);

    /// <summary>Reads the agent's readiness from its one-use pipe, which only the session's user may write.</summary>
    private static async Task<RuntimeReadiness> AwaitReadinessAsync(int sessionId, string nonce, string userSid, CancellationToken cancellationToken)
    {
        // The name combines the session and nonce. The pipe is inbound and single-instance; on
        // Windows only LocalSystem and the session user's SID get access, and the user may only
        // write.
        var name = CompatibilityPipeNames.AgentReady(sessionId, nonce);
        NamedPipeServerStream pipe;
        if (OperatingSystem.IsWindows())
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(userSid), PipeAccessRights.Write, AccessControlType.Allow));
            pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }
        else
        {
            pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        await using (pipe)
        {
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            // ReadExactlyAsync throws EndOfStreamException, an IOException, on a short stream, and
            // StartAsync treats that as no readiness.
            var payload = new byte[CompatibilityPayloadCodec.RuntimeReadinessPayloadSize];
            await pipe.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            return CompatibilityPayloadCodec.DecodeRuntimeReadiness(payload);
        }
    }

    private static string? ReadSessionUser(int sessionId)
    {
        // Without a session token the user is null; the token is disposed once its SID has been
        // read.
        if (!WindowsTokenInspector.TryGetSessionUserToken(sessionId, out var token)) return null;
        using (token) return WindowsTokenInspector.Read(token).UserSid;
    }
}
