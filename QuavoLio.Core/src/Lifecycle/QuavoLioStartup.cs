/*
 * Startup enums and the startup health schema identifiers.
 */
namespace QuavoLio.Core.Lifecycle;

public enum StartupMode
{
    Normal,
    Background,
    Safe,
    OneShotNormal
}

public enum StartupLaunchReason
{
    ExplicitLaunch,
    BackgroundStartup,
    SafeRecovery,
    OneShotLease
}

public enum StartupProcessRole
{
    Primary,
    Secondary,
    Probe
}

public static class StartupHealthSchema
{
    /// <summary>
    /// Const values are copied into calling assemblies when those compile, so changing these needs
    /// those assemblies rebuilt.
    /// </summary>
    public const string Namespace = "client-startup-health-v1";
    public const int Version = 1;
}

public enum StartupCrashClassification
{
    UnexpectedTermination
}
