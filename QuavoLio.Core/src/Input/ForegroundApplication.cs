/*
 * Snapshot of the foreground window, its process id and an optional application entry, which the
 * shortcut policy checks against the excluded applications.
 */
namespace QuavoLio.Core.Input;

/// <summary>
/// Because records compare member by member, ApplicationShortcutPolicy.Update treats a snapshot
/// with the same members as no change, so validators captured earlier stay valid.
/// </summary>
public sealed record ForegroundApplication(
    nint Window,
    uint ProcessId,
    Settings.DisabledApplication? Application);
