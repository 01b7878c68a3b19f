using QuavoLio.Core.Settings;

namespace QuavoLio.Core.Input;

/// <summary>
/// Decides whether shortcuts may run for the current foreground application, given the
/// excluded applications, and hands out validators that expire as soon as the foreground
/// or that decision changes.
/// </summary>
public sealed class ApplicationShortcutPolicy
{
    /// <summary>No exclusion applies when shortcuts are live.</summary>
    public const uint AnyProcess = 0;

    /// <summary>No shortcut applies until the current foreground is authorized.</summary>
    public const uint NoProcess = uint.MaxValue;

    /// <summary>The allowed window process, AnyProcess when nothing is excluded, or NoProcess when shortcuts must not run.</summary>
    public uint AllowedProcessId { get; private set; }

    /// <summary>True unless the current foreground has been refused.</summary>
    public bool IsAllowed => AllowedProcessId != NoProcess;

    private ForegroundApplication? foreground;
    private long generation;

    /// <summary>Expires every validator captured before this call.</summary>
    public void Invalidate() => generation++;

    /// <summary>
    /// Evaluates a newly observed foreground. Any change of the foreground or of the allowed
    /// process returns true, expiring validators captured before it.
    /// </summary>
    public bool Update(
        ForegroundApplication current,
        IReadOnlyList<DisabledApplication> exclusions,
        bool suspended)
    {
        uint allowed = suspended
            || current.Window == 0
            || current.ProcessId == 0
            || (exclusions.Count > 0
                && (current.ProcessId == 0
                    || current.Application is null
                    || exclusions.Any(app => app.Matches(current.Application))))
            ? NoProcess
            : exclusions.Count == 0 ? AnyProcess : current.ProcessId;

        bool changed = foreground != current || allowed != AllowedProcessId;
        if (changed)
        {
            generation++;
        }

        foreground = current;
        AllowedProcessId = allowed;
        return changed;
    }

    /// <summary>
    /// A synchronous gate to be checked immediately before a shortcut's command is submitted;
    /// it fails once the policy changed or the foreground is no longer the captured one.
    /// </summary>
    public Func<bool> CaptureValidator(Func<ForegroundApplication> readCurrent)
    {
        long captured = generation;
        var window = foreground?.Window;
        var process = foreground?.ProcessId;
        return () =>
        {
            if (!IsAllowed || captured != generation)
            {
                return false;
            }

            var current = readCurrent();
            return current.Window == window
                && current.ProcessId == process;
        };
    }
}
