/*
 * Serializes trigger handling on a semaphore. Triggers whose epoch is not positive, or is below
 * the highest epoch seen, are discarded. Each remaining trigger is classified, given a fresh
 * generation Guid, and published through the publisher. Cancellation from the caller or from
 * Dispose, and the listed I/O, protocol and disposal exceptions, end a trigger silently.
 */
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

/// <summary>
/// Turns each accepted trigger into one generation: an ordinary foreground is handed back to the app,
/// an elevated one is captured here and published in chunks, anything else is published as a failure.
/// Triggers run one at a time; one from an older ownership epoch than the last is dropped.
/// </summary>
internal sealed class AgentTriggerCoordinator(
    Func<AgentTriggerEvent, PhysicalTriggerSnapshot> classify,
    IAgentCaptureSource captureSource,
    AgentCapturePublisher publisher) : IDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource disposing = new();
    /// <summary>
    /// Highest epoch accepted so far, read and written only while gate is held.
    /// </summary>
    private long latestEpoch;

    public async Task ProcessAsync(AgentTriggerEvent trigger, CancellationToken cancellationToken)
    {
        try
        {
            // Linking with disposing lets Dispose cancel both a wait on the gate and a capture
            // already in progress.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposing.Token);
            await gate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // With latestEpoch 5, a trigger of epoch 5 runs again and one of epoch 4 is
                // dropped. An epoch of 0 or below is always dropped.
                if (trigger.Epoch <= 0 || trigger.Epoch < latestEpoch) return;
                latestEpoch = trigger.Epoch;
                var snapshot = classify(trigger);
                // Each accepted trigger gets its own generation, so the frames published for
                // different triggers can be told apart.
                var generation = Guid.NewGuid();
                switch (snapshot.Disposition)
                {
                    case ForegroundDisposition.Ordinary:
                        await publisher.PublishOrdinaryAsync(generation, snapshot, linked.Token).ConfigureAwait(false);
                        break;
                    case ForegroundDisposition.ElevatedEligible:
                        var outcome = await captureSource.CaptureAsync(snapshot, linked.Token).ConfigureAwait(false);
                        // A successful capture is published together with the pointer position;
                        // otherwise the outcome's failure category is published.
                        if (outcome.Capture is { } capture)
                            await publisher.PublishCaptureAsync(generation, capture, linked.Token, snapshot.PointerX, snapshot.PointerY).ConfigureAwait(false);
                        else
                            await publisher.PublishFailureAsync(generation, outcome.Failure, linked.Token).ConfigureAwait(false);
                        break;
                    default:
                        await publisher.PublishFailureAsync(generation, RuntimeFailureCategory.UnsupportedForeground, linked.Token).ConfigureAwait(false);
                        break;
                }
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or CompatibilityProtocolException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Only cancels disposing. That reaches every running and later ProcessAsync call through the
    /// linked token; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposing.IsCancellationRequested) return;
        disposing.Cancel();
    }
}
