/*
 * Audio playback contract where implementers supply PlayAsync and Stop, and the session members
 * have default bodies built on them. By default a playback reports CurrentSessionId, or 1 when
 * that is 0, and stopping any nonzero session stops all playback.
 */
namespace QuavoLio.Core.Audio;

public interface IAudioPlayer
{
    ValueTask PlayAsync(Uri audioUrl, CancellationToken cancellationToken);
    ValueTask<long> PlaySessionAsync(Uri audioUrl, CancellationToken cancellationToken)
        => PlaySessionAsync(audioUrl, cancellationToken, onSessionStarted: null);

    ValueTask<long> PlaySessionAsync(
        Uri audioUrl,
        CancellationToken cancellationToken,
        Action<long>? onSessionStarted)
    {
        // Never zero, so StopSession acts on it: the default CurrentSessionId of 0 yields 1, and
        // any other value is kept.
        var fallbackSession = CurrentSessionId == 0 ? 1 : CurrentSessionId;
        onSessionStarted?.Invoke(fallbackSession);
        var playback = PlayAsync(audioUrl, cancellationToken);
        // A playback that already succeeded is returned directly with no async state machine;
        // otherwise the ValueTask is handed off and awaited exactly once.
        return playback.IsCompletedSuccessfully
            ? ValueTask.FromResult(fallbackSession)
            : PlaySessionAwaitedAsync(playback, fallbackSession);
    }

    internal static async ValueTask<long> PlaySessionAwaitedAsync(ValueTask playback, long session)
    {
        await playback;
        return session;
    }

    long CurrentSessionId => 0;
    void Stop();

    void StopSession(long sessionId)
    {
        if (sessionId != 0)
        {
            Stop();
        }
    }
}
