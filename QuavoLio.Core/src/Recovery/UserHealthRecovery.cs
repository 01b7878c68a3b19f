/*
 * Enums for reporting and recovering client health.
 */
namespace QuavoLio.Core.Recovery;

public enum ClientHealthStatus
{
    Healthy,
    Recovering,
    Failed
}

public enum ClientHealthKind
{
    SafeMode,
    AuthenticationRequired,
    CaptureUnavailable,
    HookUnavailable,
    SettingsNeedsAttention,
    Offline,
    Recovering,
    Paused,
    Ready
}

public enum ClientHealthAction
{
    None,
    SignIn,
    RetryCapture,
    RetryShortcut,
    ReviewSettings,
    RunTestLookup,
    Resume
}

public enum ClientHealthSubsystem
{
    Settings,
    Session,
    Network,
    Hook,
    Capture,
    Lifecycle
}

/// <summary>
/// These five names also appear in ClientHealthKind but at other numbers: AuthenticationRequired is
/// 0 here and 1 there. Convert between them by name, not by cast.
/// </summary>
public enum ClientHealthFailureCategory
{
    AuthenticationRequired,
    CaptureUnavailable,
    HookUnavailable,
    SettingsNeedsAttention,
    Offline
}
