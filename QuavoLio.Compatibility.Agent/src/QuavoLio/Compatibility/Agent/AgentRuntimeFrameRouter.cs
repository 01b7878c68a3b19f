/*
 * Dispatches each incoming runtime frame by its operation. Ownership frames go to the ownership
 * controller, whose reply is returned. A copy request is decoded, posted, and answered with a
 * CopyResult frame. Overlay and shortcut-target frames are decoded and handed to their callbacks,
 * with no reply.
 */
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

/// <summary>Routes the app's runtime frames to ownership, copy, overlay and shortcut-target handling.</summary>
internal sealed class AgentRuntimeFrameRouter(
    AgentOwnershipController ownership,
    Func<RuntimeCopyRequest, bool> tryPostCopy,
    Action<RuntimeOverlayState?> setOverlay,
    Action<long> setShortcutTarget)
{
    /// <summary>
    /// Returns the frame to write back, or null when no reply is owed. Operations not listed here
    /// are ignored in the same way.
    /// </summary>
    public async ValueTask<RuntimeFrame?> HandleAsync(RuntimeFrame frame, CancellationToken cancellationToken)
    {
        switch (frame.Operation)
        {
            case RuntimeOperation.OwnershipPrepared:
            case RuntimeOperation.OwnershipCommit:
            case RuntimeOperation.OwnershipYielded:
                return await ownership.HandleAsync(frame, cancellationToken).ConfigureAwait(false);
            case RuntimeOperation.CopyRequest:
                // The reply echoes the request's sequence and session id so the app can match it.
                // Its generation is Guid.Empty because the codec requires an empty generation for
                // CopyResult, which is not generation-scoped.
                var posted = tryPostCopy(RuntimePayloadCodec.DecodeCopyRequest(frame.Payload));
                return new RuntimeFrame(RuntimeOperation.CopyResult, frame.Sequence, frame.SessionId, RuntimeFlags.None,
                    Guid.Empty, RuntimePayloadCodec.EncodeCopyResult(posted));
            case RuntimeOperation.OverlaySet:
                setOverlay(RuntimePayloadCodec.DecodeOverlayState(frame.Payload));
                return null;
            case RuntimeOperation.OverlayClear:
                setOverlay(null);
                return null;
            case RuntimeOperation.ShortcutTarget:
                setShortcutTarget(RuntimePayloadCodec.DecodeShortcutTarget(frame.Payload));
                return null;
            default:
                return null;
        }
    }
}
