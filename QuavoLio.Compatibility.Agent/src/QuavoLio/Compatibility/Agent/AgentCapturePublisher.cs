/*
 * Turns agent capture snapshots, ordinary trigger snapshots and failure categories into runtime
 * frames and hands each one to a publish delegate supplied by the caller, stamping every frame
 * with the session id fixed at construction. A capture goes out as a begin frame with its
 * metadata, then the PNG bytes in chunks, then a complete frame carrying the total length and a
 * SHA-256 hash, all under one generation with sequence numbers counting up from 1. Failure and
 * ordinary trigger messages are single frames with sequence 1. The image buffer and the per-chunk
 * copies are zeroed once used.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

internal sealed class AgentCapturePublisher
{
    private readonly int sessionId;
    private readonly Func<RuntimeFrame, CancellationToken, ValueTask> publish;

    public AgentCapturePublisher(int sessionId, Func<RuntimeFrame, CancellationToken, ValueTask> publish)
    {
        // Zero and negative session ids are rejected, so every frame carries a positive id.
        if (sessionId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sessionId));
        }

        this.sessionId = sessionId;
        this.publish = publish ?? throw new ArgumentNullException(nameof(publish));
    }

    /// <summary>
    /// Returns false without sending anything for an empty generation or a PNG that is empty or
    /// larger than the protocol maximum. It also returns false on a CompatibilityProtocolException
    /// raised partway through, after some frames may already have gone out; other exceptions
    /// propagate. In every case capture.PngBytes is zeroed on exit, so the caller cannot reuse the
    /// image.
    /// </summary>
    public async ValueTask<bool> PublishCaptureAsync(
        Guid generation,
        AgentCaptureSnapshot capture,
        CancellationToken cancellationToken,
        int pointerX = 0,
        int pointerY = 0)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(capture.PngBytes);
        try
        {
            if (generation == Guid.Empty || capture.PngBytes.Length > RuntimeProtocol.MaximumCaptureBytes
                || capture.PngBytes.Length == 0)
            {
                return false;
            }

            var begin = new RuntimeCaptureBegin(
                capture.PngBytes.Length,
                capture.Width,
                capture.Height,
                capture.HotspotX,
                capture.HotspotY,
                capture.Dpi,
                capture.Provider,
                capture.Rotation,
                capture.CaptureMicroseconds,
                capture.NormalizeMicroseconds,
                capture.EncodeMicroseconds,
                pointerX,
                pointerY);
            // The begin frame is sequence 1, chunks follow from 2, and complete comes last. For
            // 150000 bytes the chunks start at offsets 0, 65492 and 130984, the last holding 19016
            // bytes, with sequences 2, 3 and 4, and complete is 5.
            uint sequence = 1;
            await PublishAsync(
                RuntimeOperation.CaptureBegin,
                generation,
                sequence,
                RuntimePayloadCodec.EncodeCaptureBegin(begin),
                cancellationToken).ConfigureAwait(false);

            const int maximumChunkBytes = 65492;
            int offset = 0;
            while (offset < capture.PngBytes.Length)
            {
                int count = Math.Min(maximumChunkBytes, capture.PngBytes.Length - offset);
                // The chunk is copied into its own array so the copy can be wiped once encoded.
                var data = capture.PngBytes.AsSpan(offset, count).ToArray();
                byte[] chunk;
                try
                {
                    chunk = RuntimePayloadCodec.EncodeCaptureChunk(new RuntimeCaptureChunk(offset, data));
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);
                }

                try
                {
                    await PublishAsync(
                        RuntimeOperation.CaptureChunk,
                        generation,
                        ++sequence,
                        chunk,
                        cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // The encoded chunk is wiped even when publishing throws.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(chunk);
                }

                // Stepping by the full chunk size is enough: only the final chunk is shorter, and
                // the loop ends once offset reaches or passes the length.
                offset += maximumChunkBytes;
            }

            // The hash covers the whole buffer and is computed here, before the finally block
            // zeroes it.
            await PublishAsync(
                RuntimeOperation.CaptureComplete,
                generation,
                ++sequence,
                RuntimePayloadCodec.EncodeCaptureComplete(new RuntimeCaptureComplete(
                    capture.PngBytes.Length,
                    System.Security.Cryptography.SHA256.HashData(capture.PngBytes))),
                cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (CompatibilityProtocolException)
        {
            return false;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(capture.PngBytes);
        }
    }

    /// <summary>
    /// An empty generation makes PublishAsync throw CompatibilityProtocolException from the call
    /// itself, not through the returned ValueTask.
    /// </summary>
    public ValueTask PublishFailureAsync(
        Guid generation,
        RuntimeFailureCategory failure,
        CancellationToken cancellationToken) => PublishAsync(
            RuntimeOperation.Failure,
            generation,
            1,
            RuntimePayloadCodec.EncodeFailure(failure),
            cancellationToken);

    public ValueTask PublishOrdinaryAsync(Guid generation, PhysicalTriggerSnapshot trigger, CancellationToken cancellationToken)
    {
        // Snapshots from another session, or with any disposition other than Ordinary, are refused
        // before any frame is built.
        if (trigger.SessionId != sessionId || trigger.Disposition != ForegroundDisposition.Ordinary)
        {
            throw new CompatibilityProtocolException("The ordinary trigger snapshot is invalid.");
        }

        return PublishAsync(
            RuntimeOperation.OrdinaryTrigger,
            generation,
            1,
            RuntimePayloadCodec.EncodeTriggerSnapshot(new RuntimeTriggerSnapshot(
                trigger.PointerX,
                trigger.PointerY,
                trigger.MonitorHandle,
                trigger.Dpi,
                trigger.TriggerQpc,
                trigger.QpcFrequency)),
            cancellationToken);
    }

    /// <summary>
    /// Not async, so the validation exceptions are thrown when the method is called. Every frame
    /// has RuntimeFlags.None.
    /// </summary>
    private ValueTask PublishAsync(
        RuntimeOperation operation,
        Guid generation,
        uint sequence,
        byte[] payload,
        CancellationToken cancellationToken)
    {
        if (generation == Guid.Empty)
        {
            throw new CompatibilityProtocolException("The runtime generation is invalid.");
        }

        if (sequence == 0)
        {
            throw new CompatibilityProtocolException("The runtime sequence is invalid.");
        }

        return publish(new RuntimeFrame(
            operation,
            sequence,
            sessionId,
            RuntimeFlags.None,
            generation,
            payload),
            cancellationToken);
    }
}
