/*
 * Enumerates session change events: lock, logoff, and connect or disconnect for remote and console
 * sessions.
 */
namespace QuavoLio.Compatibility.Service;

public enum CompatibilitySessionChangeKind
{
    Lock,
    Logoff,
    RemoteConnect,
    RemoteDisconnect,
    ConsoleConnect,
    ConsoleDisconnect
}
