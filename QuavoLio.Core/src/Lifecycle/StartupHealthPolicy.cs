/*
 * Holds the limits and pure checks for startup health tracking: how many attempts are kept and for
 * how long, the crash window, which modes count as healthy, and whether a one-shot lease is valid.
 */
using System.Linq;

namespace QuavoLio.Core.Lifecycle;

public static class StartupHealthPolicy
{
    public const int MaximumHistoryCount = 16;
    public const int MaximumClientVersionLength = 64;
    public static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan HealthyDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan HistoryRetention = TimeSpan.FromDays(7);
    public static readonly TimeSpan OneShotLeaseLifetime = TimeSpan.FromMinutes(2);

    public static bool ShouldTrack(StartupProcessRole role) =>
        role == StartupProcessRole.Primary;

    /// <summary>
    /// Trims the value and returns "unknown" when it is null, empty, longer than 64 characters, or
    /// contains anything other than ASCII letters, digits, '.', '-', '_' or '+'; for example, "
    /// 1.2.0 " becomes "1.2.0".
    /// </summary>
    public static string NormalizeClientVersion(string? value)
    {
        var candidate = value?.Trim();
        if (string.IsNullOrEmpty(candidate) ||
            candidate.Length > MaximumClientVersionLength ||
            candidate.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not ('.' or '-' or '_' or '+')))
        {
            return "unknown";
        }
        return candidate;
    }

    public static bool IsHealthyMode(StartupMode mode) =>
        mode is StartupMode.Normal or StartupMode.Background or StartupMode.OneShotNormal;

    /// <summary>
    /// The lease id must be non-empty and match. The lease's stored version is compared with the
    /// normalized form of the version passed in. The current time must fall between CreatedUtc and
    /// CreatedUtc plus 2 minutes, so a clock earlier than the creation time fails.
    /// </summary>
    public static bool IsLeaseValid(
        StartupOneShotLease lease,
        Guid leaseId,
        string clientVersion,
        DateTimeOffset now) =>
        lease.LeaseId != Guid.Empty &&
        lease.LeaseId == leaseId &&
        lease.ClientVersion == NormalizeClientVersion(clientVersion) &&
        now >= lease.CreatedUtc &&
        now - lease.CreatedUtc <= OneShotLeaseLifetime;
}
