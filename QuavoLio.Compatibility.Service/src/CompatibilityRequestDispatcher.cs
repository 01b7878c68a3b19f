/*
 * Turns one decoded control frame into exactly one response frame for a validated caller. It first
 * refuses any frame whose session differs from the caller's session. It then routes by operation:
 * status, start, stop, descriptor, ownership and health go to the session lifecycle, and the
 * signed-update steps go to the update transaction. A true result becomes Acknowledged and a false
 * one an InvalidRequest error. A payload that fails to decode also becomes InvalidRequest, so the
 * connection stays open.
 */
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Service;

/// <summary>Answers each control request for its validated caller, in the caller's own session only.</summary>
internal sealed class CompatibilityRequestDispatcher : IDisposable
{
    private readonly CompatibilitySessionLifecycle lifecycle;
    private readonly IMachineUpdateTransaction updates;

    /// <summary>
    /// The installed version comes from the protected store and falls back to this assembly's
    /// version when the store returns null.
    /// </summary>
    public CompatibilityRequestDispatcher(CompatibilitySessionLifecycle lifecycle)
        : this(lifecycle, new MachineUpdateTransaction(
            new MachineUpdateStagingStore(),
            new MachineUpdatePackageVerifier(),
            () => new ProtectedUpdateTransactionStore().ReadInstalledVersion()
                ?? MachineVersion.FromAssemblyVersion(typeof(CompatibilityRequestDispatcher).Assembly.GetName().Version),
            commitScheduler: new MachineUpdateCommitScheduler()))
    {
    }

    internal CompatibilityRequestDispatcher(CompatibilitySessionLifecycle lifecycle, IMachineUpdateTransaction updates)
    {
        this.lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        this.updates = updates ?? throw new ArgumentNullException(nameof(updates));
    }

    public async Task<CompatibilityFrame> DispatchAsync(CompatibilityCaller caller, CompatibilityFrame request, CancellationToken cancellationToken)
    {
        // The session check runs before any payload is decoded, so a frame naming another session
        // gets CrossSession even when it is malformed.
        if (request.SessionId != caller.SessionId)
        {
            return Error(request, CompatibilityErrorCode.CrossSession);
        }
        try
        {
            var payload = request.Payload;
            switch (request.Operation)
            {
                // The four parameterless operations require an empty payload. A non-empty one
                // falls through to default and gets InvalidRequest.
                case CompatibilityOperation.GetStatus when payload.Length == 0:
                    return Status(request, caller);
                case CompatibilityOperation.StartCurrentSessionAgent when payload.Length == 0:
                    // StartAsync returns null on success. A code becomes an Error frame, while
                    // null returns the caller's fresh status.
                    return await lifecycle.StartAsync(caller, cancellationToken).ConfigureAwait(false) is { } refused
                        ? Error(request, refused)
                        : Status(request, caller);
                case CompatibilityOperation.StopCurrentSessionAgent when payload.Length == 0:
                    return lifecycle.Stop(caller) is { } stopRefused ? Error(request, stopRefused) : Status(request, caller);
                case CompatibilityOperation.GetRuntimeDescriptor when payload.Length == 0:
                    // The lifecycle returns null when the caller owns no running agent, and that
                    // is answered as InvalidRequest.
                    return lifecycle.GetDescriptor(caller) is { } descriptor
                        ? Reply(request, CompatibilityOperation.RuntimeDescriptor, CompatibilityPayloadCodec.EncodeRuntimeDescriptor(descriptor))
                        : Error(request, CompatibilityErrorCode.InvalidRequest);
                case CompatibilityOperation.CommitRuntimeOwnership:
                    // Both commits decode the same epoch payload; runtime is true for the agent
                    // side and false for the medium side. The lifecycle refuses an epoch that is
                    // not newer than the stored one.
                    return Acknowledge(request, lifecycle.CommitOwnership(caller, RuntimePayloadCodec.DecodeOwnershipEpoch(payload), runtime: true));
                case CompatibilityOperation.CommitMediumOwnership:
                    return Acknowledge(request, lifecycle.CommitOwnership(caller, RuntimePayloadCodec.DecodeOwnershipEpoch(payload), runtime: false));
                case CompatibilityOperation.ReportRuntimeHealth:
                    return Acknowledge(request, lifecycle.ReportHealth(caller, CompatibilityPayloadCodec.DecodeRuntimeReadiness(payload)));
                // Each update step is forwarded with the caller. Only the commit is awaited, and
                // only it receives the cancellation token.
                case CompatibilityOperation.BeginSignedUpdate:
                    return Acknowledge(request, updates.Begin(caller, MachineUpdatePayloadCodec.DecodeBegin(payload)));
                case CompatibilityOperation.AppendSignedUpdateBytes:
                    return Acknowledge(request, updates.Append(caller, MachineUpdatePayloadCodec.DecodeAppend(payload)));
                case CompatibilityOperation.CommitSignedUpdate:
                    return Acknowledge(request, await updates.CommitAsync(caller, MachineUpdatePayloadCodec.DecodeIdentity(payload), cancellationToken).ConfigureAwait(false));
                case CompatibilityOperation.CancelSignedUpdate:
                    return Acknowledge(request, updates.Cancel(caller, MachineUpdatePayloadCodec.DecodeIdentity(payload)));
                default:
                    return Error(request, CompatibilityErrorCode.InvalidRequest);
            }
        }
        catch (CompatibilityProtocolException)
        {
            // Only decoding failures are mapped here; any other exception type leaves
            // DispatchAsync.
            return Error(request, CompatibilityErrorCode.InvalidRequest);
        }
    }

    /// <summary>
    /// Only the update transaction is disposed, and only if it implements IDisposable; the
    /// lifecycle is not disposed here.
    /// </summary>
    public void Dispose() => (updates as IDisposable)?.Dispose();

    private CompatibilityFrame Status(CompatibilityFrame request, CompatibilityCaller caller) =>
        Reply(request, CompatibilityOperation.Status, CompatibilityPayloadCodec.EncodeStatus(lifecycle.GetStatus(caller)));

    private static CompatibilityFrame Acknowledge(CompatibilityFrame request, bool accepted) =>
        accepted ? Reply(request, CompatibilityOperation.Acknowledged, []) : Error(request, CompatibilityErrorCode.InvalidRequest);

    private static CompatibilityFrame Error(CompatibilityFrame request, CompatibilityErrorCode error) =>
        Reply(request, CompatibilityOperation.Error, CompatibilityPayloadCodec.EncodeError(error));

    /// <summary>
    /// Every reply echoes the request id and session id, so the client can match it to its request.
    /// </summary>
    private static CompatibilityFrame Reply(CompatibilityFrame request, CompatibilityOperation operation, byte[] payload) =>
        new(operation, request.RequestId, request.SessionId, payload);
}
