/*
 * Runs a present action only if a candidate is still eligible after its owners are released, using
 * a revision counter and a stop flag. PresentAfterAsync captures the revision, checks it, awaits
 * releaseOwners, then checks again; any Invalidate or Stop in between makes it return false.
 */
namespace QuavoLio.App.InputTranslate;

/// <summary>
/// Requires owner teardown to finish before re-evaluating the exact
/// lifecycle, selection, and generation state before presentation.
/// </summary>
internal sealed class InputPresentationGate
{
    private long revision;
    private int stopped;

    internal void Invalidate() => Interlocked.Increment(ref revision);

    internal void Stop()
    {
        // Nothing resets this flag, so after Stop every later eligibility check fails.
        Interlocked.Exchange(ref stopped, 1);
        Invalidate();
    }

    internal async Task<bool> PresentAfterAsync(
        Func<bool> isEligible,
        Func<Task> releaseOwners,
        Action present)
    {
        ArgumentNullException.ThrowIfNull(isEligible);
        ArgumentNullException.ThrowIfNull(releaseOwners);
        ArgumentNullException.ThrowIfNull(present);

        var captured = Volatile.Read(ref revision);
        if (!CurrentCandidateIsEligible())
            return false;

        try
        {
            await releaseOwners();
            if (!CurrentCandidateIsEligible())
                return false;

            present();
            return true;
        }
        catch (ObjectDisposedException) when (!CurrentCandidateIsEligible())
        {
            // Reached only when releaseOwners threw ObjectDisposedException and the candidate is
            // no longer eligible; otherwise the exception propagates.
            return false;
        }

        bool CurrentCandidateIsEligible() => Volatile.Read(ref stopped) == 0
            && Volatile.Read(ref revision) == captured
            && isEligible();
    }
}
