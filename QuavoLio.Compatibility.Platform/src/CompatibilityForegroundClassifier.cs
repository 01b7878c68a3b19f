/*
 * Captures a physical trigger together with a judgement of whether the foreground process may be
 * acted on. Capture first checks the observation's own fields, then asks the environment whether
 * the agent's session is unlocked and the default desktop is active, and then reads the foreground
 * process token. Only when all of these succeed does CompatibilityForegroundPolicy decide;
 * otherwise the disposition stays Unsupported. The public constructor binds the Windows
 * environment, while the internal one accepts any other environment.
 */
namespace QuavoLio.Compatibility.Platform;

using System.Runtime.Versioning;

public sealed class CompatibilityForegroundClassifier
{
    private readonly CompatibilityTokenSnapshot agent;
    private readonly ICompatibilityForegroundEnvironment environment;

    public CompatibilityForegroundClassifier(CompatibilityTokenSnapshot agent)
        : this(agent, WindowsCompatibilityForegroundEnvironment.Instance)
    {
    }

    internal CompatibilityForegroundClassifier(
        CompatibilityTokenSnapshot agent,
        ICompatibilityForegroundEnvironment environment)
    {
        this.agent = agent;
        // Only the environment is checked for null; the agent snapshot is a value type and cannot
        // be null.
        this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    public PhysicalTriggerSnapshot Capture(ForegroundTriggerObservation observation)
    {
        // Unsupported is the default, and the && chain stops at the first failing check. An
        // invalid observation therefore never queries the session or the desktop, and a locked
        // session never reads the process.
        var disposition = ForegroundDisposition.Unsupported;
        if (IsValid(observation) &&
            this.environment.IsSessionUnlocked(this.agent.SessionId) &&
            this.environment.IsDefaultDesktop() &&
            this.environment.TryReadProcess(observation.ForegroundProcessId) is { } foreground)
            disposition = CompatibilityForegroundPolicy.Decide(this.agent, foreground);

        // The pointer, monitor and timing fields are copied even when the disposition is
        // Unsupported, so callers see them in every case.
        return new PhysicalTriggerSnapshot(
            this.agent.SessionId,
            disposition,
            observation.PointerX,
            observation.PointerY,
            observation.MonitorHandle,
            observation.Dpi,
            observation.TriggerQpc,
            observation.QpcFrequency);
    }

    /// <summary>
    /// Dpi must lie in 1..960 inclusive, and a zero monitor handle or zero QPC value is rejected.
    /// </summary>
    private static bool IsValid(ForegroundTriggerObservation observation) =>
        observation.ForegroundProcessId > 0 &&
        observation.MonitorHandle != 0 &&
        observation.Dpi is > 0 and <= 960 &&
        observation.TriggerQpc > 0 &&
        observation.QpcFrequency > 0;

    private sealed class WindowsCompatibilityForegroundEnvironment
        : ICompatibilityForegroundEnvironment
    {
        public static WindowsCompatibilityForegroundEnvironment Instance { get; } = new();

        public bool IsSessionUnlocked(int sessionId) =>
            WindowsTokenInspector.IsSessionUnlocked(sessionId);

        public bool IsDefaultDesktop() => WindowsTokenInspector.IsDefaultDesktop();

        public CompatibilityTokenSnapshot? TryReadProcess(uint processId) =>
            WindowsTokenInspector.TryReadProcess(processId);
    }
}
