/*
 * Enums tag upload diagnostic events with startup, launch, lookup, error, update, recovery and
 * mode values. No member sets an explicit number, so each value is its position, and reordering
 * members changes stored numbers.
 */
using QuavoLio.Core.Lifecycle;
using QuavoLio.Core.Settings;

namespace QuavoLio.Core.Diagnostics;

public enum UploadStartupPhase
{
    Bootstrap,
    Shell,
    Ready
}

public enum UploadLaunchKind
{
    Interactive,
    Background,
    Startup
}

public enum UploadSafeModeReason
{
    None,
    CrashLoop,
    UserSelected
}

public enum UploadLookupOutcome
{
    Success,
    NoWord,
    Interrupted,
    Error
}

public enum UploadErrorCategory
{
    None,
    CaptureUnavailable,
    DeviceLost,
    Authentication,
    Network,
    RateLimited,
    Timeout,
    Protocol,
    Unknown
}

public enum UploadUpdateOperation
{
    Check,
    Download,
    Install
}

public enum UploadUpdateOutcome
{
    Succeeded,
    Deferred,
    Failed
}

public enum UploadRecoveryReason
{
    Startup,
    Resume,
    Unlock,
    RemoteReconnect,
    DisplayChanged,
    DeviceChanged,
    DeviceLost,
    NetworkChanged,
    HealthCheck,
    Manual
}

public enum UploadRecoverySubsystem
{
    Settings,
    Session,
    Network,
    InputHook,
    Capture,
    Lifecycle,
    Diagnostics
}

public enum UploadRecoveryOutcome
{
    Succeeded,
    Failed,
    TimedOut,
    Cancelled
}

public enum UploadClientMode
{
    Normal,
    Safe
}

/// <summary>
/// Inside this namespace, this StartupMode wins over QuavoLio.Core.Lifecycle.StartupMode from the
/// using directive. The two share member names and numbers 0 to 3 but are distinct types, so
/// converting between them needs a cast.
/// </summary>
public enum StartupMode
{
    Normal,
    Background,
    Safe,
    OneShotNormal
}

public enum StartupStage
{
    Started,
    Ready,
    Healthy
}
