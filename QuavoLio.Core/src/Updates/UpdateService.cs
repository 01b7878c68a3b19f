/*
 * Update channel and state enums.
 */
namespace QuavoLio.Core.Updates;

public enum UpdateChannel
{
    Stable,
    Beta
}

public enum UpdateStateKind
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Installing,
    Error,
    Unavailable,
    /// <summary>
    /// Implicit numbering puts Available at 8, after Error at 6, so the numbers don't rank states.
    /// </summary>
    Available,
    Verifying,
    Preparing
}
