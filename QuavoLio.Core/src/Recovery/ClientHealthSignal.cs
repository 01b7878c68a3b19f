/*
 * Holds one validated health report from a single subsystem: a non-negative sequence number, a
 * status, and a failure category that is present only when the status is Failed. The constructor
 * throws on any combination that breaks these rules, so every instance that exists satisfies them.
 */
namespace QuavoLio.Core.Recovery;

/// <summary>
/// An immutable, allow-listed snapshot from one health failure domain.
/// It contains no authentication material, request data, window metadata,
/// file path, exception type, message, stack trace, URL, or response body.
/// </summary>
public sealed record ClientHealthSignal
{
    /// <summary>
    /// Checks run in a fixed order. Each enum value must be a defined member, so an integer cast to
    /// the enum is rejected. Then the category must agree with the status, and only after that is
    /// the subsystem pairing checked.
    /// </summary>
    public ClientHealthSignal(
        ClientHealthSubsystem subsystem,
        long sequence,
        ClientHealthStatus status,
        ClientHealthFailureCategory? failureCategory = null)
    {
        if (!Enum.IsDefined(subsystem))
        {
            throw new ArgumentOutOfRangeException(nameof(subsystem));
        }

        // Zero is accepted; only negative sequences throw.
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        if (failureCategory is { } category && !Enum.IsDefined(category))
        {
            throw new ArgumentOutOfRangeException(nameof(failureCategory));
        }

        // Failed needs a category and every other status forbids one. For example, Failed with a
        // null category throws here, and a non-Failed status with Offline throws at the next
        // check.
        if (status == ClientHealthStatus.Failed && failureCategory is null)
        {
            throw new ArgumentException("A failed signal requires a failure category.", nameof(failureCategory));
        }

        if (status != ClientHealthStatus.Failed && failureCategory is not null)
        {
            throw new ArgumentException("Only a failed signal can have a failure category.", nameof(failureCategory));
        }

        if (failureCategory is { } value && !IsValidFailure(subsystem, value))
        {
            throw new ArgumentException("The failure category does not apply to this subsystem.", nameof(failureCategory));
        }

        Subsystem = subsystem;
        Sequence = sequence;
        Status = status;
        FailureCategory = failureCategory;
    }

    public ClientHealthSubsystem Subsystem { get; }
    public long Sequence { get; }
    public ClientHealthStatus Status { get; }
    public ClientHealthFailureCategory? FailureCategory { get; }

    /// <summary>
    /// Offline is the only category shared by two subsystems, Session and Network. So Network with
    /// Offline passes while Capture with Offline fails, and any category not listed returns false.
    /// </summary>
    private static bool IsValidFailure(
        ClientHealthSubsystem subsystem,
        ClientHealthFailureCategory category) =>
        category switch
        {
            ClientHealthFailureCategory.AuthenticationRequired =>
                subsystem == ClientHealthSubsystem.Session,
            ClientHealthFailureCategory.Offline =>
                subsystem is
                    ClientHealthSubsystem.Session or
                    ClientHealthSubsystem.Network,
            ClientHealthFailureCategory.CaptureUnavailable =>
                subsystem == ClientHealthSubsystem.Capture,
            ClientHealthFailureCategory.HookUnavailable =>
                subsystem == ClientHealthSubsystem.Hook,
            ClientHealthFailureCategory.SettingsNeedsAttention =>
                subsystem == ClientHealthSubsystem.Settings,
            _ => false
        };
}
