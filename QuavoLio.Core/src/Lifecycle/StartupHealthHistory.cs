/*
 * Keeps a mutable list of startup attempts and decides whether the next launch must start in Safe
 * mode. Each attempt moves forward by being replaced with a `with` copy: ready, then healthy, or
 * clean exit, or classified as a crash. Each Mark method returns false when the launch id is not
 * found or the attempt has already reached a state that rules out that step. ClassifyOpenAttempts
 * must run before SelectMode, because attempts that are still open are only counted as crashes
 * once they have been classified.
 */
namespace QuavoLio.Core.Lifecycle;

public sealed class StartupHealthHistory
{
    private readonly List<StartupAttempt> attempts;

    public StartupHealthHistory(IEnumerable<StartupAttempt>? attempts = null)
    {
        // The input is copied into a private list, so later changes to the caller's sequence do
        // not reach the history; null gives an empty history.
        this.attempts = attempts?.ToList() ?? [];
    }

    public IReadOnlyList<StartupAttempt> Attempts => attempts;

    public void Record(StartupAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        attempts.Add(attempt);
        // The new attempt's start time serves as "now" here, so retention is measured from the
        // latest launch.
        Prune(attempt.StartUtc);
    }

    public void ClassifyOpenAttempts()
    {
        for (var index = 0; index < attempts.Count; index++)
        {
            var attempt = attempts[index];
            if (attempt.CleanExitUtc is null && attempt.CrashClassification is null)
            {
                attempts[index] = attempt with
                {
                    CrashClassification = StartupCrashClassification.UnexpectedTermination
                };
            }
        }
    }

    public StartupMode SelectMode(DateTimeOffset now, StartupMode requestedMode)
    {
        if (requestedMode == StartupMode.Safe)
        {
            return StartupMode.Safe;
        }
        // An earlier Safe attempt that never exited cleanly keeps startup in Safe mode rather than
        // falling back to the requested mode.
        if (attempts.Any(attempt =>
            attempt.Mode == StartupMode.Safe && attempt.CleanExitUtc is null))
        {
            return StartupMode.Safe;
        }

        // With a 5-minute window and now at 12:10, the cutoff is 12:05. Two crash-classified
        // attempts in a healthy mode that started at 12:06 and 12:08 force Safe; a single one
        // returns the requested mode.
        var cutoff = now - StartupHealthPolicy.CrashWindow;
        var recentCrashes = attempts.Count(attempt =>
            StartupHealthPolicy.IsHealthyMode(attempt.Mode) &&
            attempt.StartUtc >= cutoff &&
            attempt.CrashClassification.HasValue);
        return recentCrashes >= 2 ? StartupMode.Safe : requestedMode;
    }

    public bool MarkReady(Guid launchId, DateTimeOffset readyUtc, long readyMonotonicTimestamp)
    {
        var index = attempts.FindIndex(attempt => attempt.LaunchId == launchId);
        if (index < 0)
        {
            return false;
        }
        var attempt = attempts[index];
        if (attempt.ReadyUtc is not null ||
            attempt.CleanExitUtc is not null ||
            attempt.CrashClassification is not null)
        {
            return false;
        }
        attempts[index] = attempt with
        {
            ReadyUtc = readyUtc,
            ReadyMonotonicTimestamp = readyMonotonicTimestamp
        };
        return true;
    }

    public bool MarkHealthyAndClearCrashHistory(Guid launchId, DateTimeOffset healthyUtc)
    {
        var index = attempts.FindIndex(attempt => attempt.LaunchId == launchId);
        if (index < 0)
        {
            return false;
        }
        var attempt = attempts[index];
        if (!StartupHealthPolicy.IsHealthyMode(attempt.Mode)
            || attempt.ReadyUtc is null
            || attempt.HealthyUtc is not null
            || attempt.CleanExitUtc is not null
            || attempt.CrashClassification is not null)
        {
            return false;
        }
        // This drops every other crashed attempt, so SelectMode's crash count starts again from
        // zero after a healthy launch.
        attempts.RemoveAll(candidate =>
            candidate.LaunchId != launchId && candidate.CrashClassification is not null);
        // The index is looked up again because RemoveAll can shift the position of this attempt.
        index = attempts.FindIndex(candidate => candidate.LaunchId == launchId);
        attempts[index] = attempt with { HealthyUtc = healthyUtc };
        return true;
    }

    public bool MarkCleanExit(Guid launchId, DateTimeOffset cleanExitUtc)
    {
        var index = attempts.FindIndex(attempt => attempt.LaunchId == launchId);
        if (index < 0)
        {
            return false;
        }
        var attempt = attempts[index];
        if (attempt.CleanExitUtc is not null || attempt.CrashClassification is not null)
        {
            return false;
        }
        attempts[index] = attempt with { CleanExitUtc = cleanExitUtc };
        return true;
    }

    public void Prune(DateTimeOffset now)
    {
        var cutoff = now - StartupHealthPolicy.HistoryRetention;
        attempts.RemoveAll(attempt => attempt.StartUtc < cutoff);
        if (attempts.Count <= StartupHealthPolicy.MaximumHistoryCount)
        {
            return;
        }
        // Sorting oldest first lets RemoveRange drop the oldest entries; for example, 20 attempts
        // are cut down to the newest 16.
        attempts.Sort((left, right) => left.StartUtc.CompareTo(right.StartUtc));
        attempts.RemoveRange(0, attempts.Count - StartupHealthPolicy.MaximumHistoryCount);
    }
}
