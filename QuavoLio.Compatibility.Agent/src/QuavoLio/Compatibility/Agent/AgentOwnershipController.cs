/*
 * Runs an epoch-numbered ownership handshake against the trigger endpoint. A prepare records its
 * epoch once the endpoint has prepared. A commit with that same epoch turns accepting on, and a
 * yield with a newer epoch turns it off. Each accepted request gets a reply that echoes its epoch,
 * and a rejected or unknown request gets null. The disconnect reset shares preparedEpoch and
 * committed with these handlers, all under one lock.
 */
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

internal sealed class AgentOwnershipController
{
    private IAgentTriggerEndpoint trigger;
    private readonly object gate;
    /// <summary>
    /// Starts at zero, so a disconnect before the first successful prepare changes nothing but
    /// committed.
    /// </summary>
    private long preparedEpoch;
    private bool committed;

    public AgentOwnershipController(IAgentTriggerEndpoint endpoint)
    {
        trigger = endpoint;
        gate = new object();
    }

    public bool IsCommitted
    {
        get { lock (gate) return committed; }
    }

    public void ResetOnDisconnect()
    {
        lock (gate)
        {
            committed = false;
            if (preparedEpoch <= 0) return;
            // Bumping the epoch (for example 5 to 6) and disabling accepting under it means a late
            // commit for 5 no longer matches at the commit check.
            preparedEpoch++;
            trigger.SetAccepting(preparedEpoch, false);
        }
    }

    public async ValueTask<RuntimeFrame?> HandleAsync(RuntimeFrame request, CancellationToken cancellationToken)
    {
        switch (request.Operation)
        {
            case RuntimeOperation.OwnershipPrepared:
                var prepared = RuntimePayloadCodec.DecodeOwnershipPrepare(request.Payload);
                trigger.SetShortcutTarget(prepared.ShortcutTarget);
                // Prepare is awaited outside the lock; if the endpoint refuses, the stored epoch
                // stays as it was and no reply is sent.
                if (!await trigger.PrepareAsync(prepared.Epoch, prepared.Shortcut, prepared.EffectiveRegionShortcut, cancellationToken).ConfigureAwait(false))
                    return null;
                lock (gate) { preparedEpoch = prepared.Epoch; committed = false; }
                return Response(request, RuntimeOperation.OwnershipPrepared, prepared.Epoch);
            case RuntimeOperation.OwnershipCommit:
                var commit = RuntimePayloadCodec.DecodeOwnershipEpoch(request.Payload);
                lock (gate)
                {
                    // The commit must equal the prepared epoch exactly, so a stale epoch, a future
                    // epoch or an endpoint refusal leaves committed false.
                    if (commit != preparedEpoch || !trigger.SetAccepting(commit, true)) return null;
                    committed = true;
                }
                return Response(request, RuntimeOperation.OwnershipCommitted, commit);
            case RuntimeOperation.OwnershipYielded:
                var revoke = RuntimePayloadCodec.DecodeOwnershipEpoch(request.Payload);
                lock (gate)
                {
                    // A yield must be strictly newer: with 7 prepared, a yield of 7 is rejected,
                    // while 8 is accepted and becomes the prepared epoch.
                    if (revoke <= preparedEpoch || !trigger.SetAccepting(revoke, false)) return null;
                    preparedEpoch = revoke;
                    committed = false;
                }
                return Response(request, RuntimeOperation.OwnershipYielded, revoke);
            default: return null;
        }
    }

    /// <summary>
    /// The reply copies the request's sequence and session id so the peer can pair it with the
    /// request.
    /// </summary>
    private static RuntimeFrame Response(RuntimeFrame request, RuntimeOperation operation, long epoch) =>
        new(operation, request.Sequence, request.SessionId, RuntimeFlags.None, Guid.Empty,
            RuntimePayloadCodec.EncodeOwnershipEpoch(epoch));
}
