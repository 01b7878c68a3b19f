/*
 * Declares the analytics vocabulary: enums for translation method, routing, permissions, launch at
 * login, the tutorial and auth modes, plus a mapping of translation methods to lowercase wire
 * strings and the journey-state store contract. It also defines an ambient scope that carries one
 * translation's method, and the routing observed for it, through asynchronous calls. Scopes nest:
 * each new scope remembers the one it replaced and restores it when it is disposed.
 */
namespace QuavoLio.Core.Analytics;

public enum TranslationMethod
{
    Unknown,
    Select,
    Selection,
    Region,
    Clipboard
}

public enum AnalyticsRouting
{
    Unknown,
    Direct,
    Cloudflare
}

public enum AnalyticsPermissionKind
{
    Accessibility,
    ScreenRecording,
    AdministratorCompatibility
}

public enum AnalyticsPermissionAction
{
    OpenSettings,
    Restart
}

public enum AnalyticsLaunchAtLoginStatus
{
    Unavailable,
    Enabled,
    Disabled,
    NeedsApproval
}

public enum AnalyticsLaunchAtLoginSource
{
    FirstDeviceSetup,
    Settings
}

public enum AnalyticsLaunchAtLoginResult
{
    Succeeded,
    NeedsApproval,
    Failed
}

public enum AnalyticsTutorialEventKind
{
    Began,
    TargetLanguageConfirmed,
    StepDone,
    StepSkipped,
    Skipped,
    Completed
}

public enum AnalyticsAuthMode
{
    Login,
    Register,
    ResetPassword
}

public static class TranslationMethodValues
{
    /// <summary>
    /// Every value other than the four named methods maps to "unknown", including Unknown itself
    /// and any undefined cast integer.
    /// </summary>
    public static string Value(this TranslationMethod value) => value switch
    {
        TranslationMethod.Select => "select",
        TranslationMethod.Selection => "selection",
        TranslationMethod.Region => "region",
        TranslationMethod.Clipboard => "clipboard",
        _ => "unknown"
    };
}

/// <summary>Loads and saves the new-user journey state between launches.</summary>
public interface IAnalyticsJourneyStateStore
{
    AnalyticsJourneyState Load();
    void Save(AnalyticsJourneyState state);
}

/// <summary>
/// Ambient translation method and observed routing of the translation query that runs in the
/// current asynchronous flow.
/// </summary>
public sealed class TranslationAnalyticsScope : IDisposable
{
    /// <summary>
    /// AsyncLocal gives each asynchronous flow its own current scope; a value set inside an awaited
    /// async method flows down to its callees but not back up to its caller.
    /// </summary>
    private static readonly AsyncLocal<TranslationAnalyticsScope?> ambient = new();
    private readonly TranslationAnalyticsScope? previous;
    /// <summary>
    /// Stays null until RecordRouting runs inside this scope; if it runs more than once, the last
    /// value wins.
    /// </summary>
    private AnalyticsRouting? routing;

    private TranslationAnalyticsScope(TranslationMethod method)
    {
        previous = ambient.Value;
        Method = method;
    }

    public TranslationMethod Method { get; }

    public static TranslationAnalyticsScope? Current => ambient.Value;

    public static AnalyticsRouting? CurrentRouting => ambient.Value?.routing;

    public static TranslationAnalyticsScope Begin(TranslationMethod method)
    {
        var scope = new TranslationAnalyticsScope(method);
        ambient.Value = scope;
        return scope;
    }

    /// <summary>
    /// Outside any scope the routing is dropped without error.
    /// </summary>
    public static void RecordRouting(AnalyticsRouting value)
    {
        if (ambient.Value is { } scope) scope.routing = value;
    }

    public void Dispose()
    {
        // Only the current scope restores its predecessor; disposing an outer scope while an inner
        // one is current, or disposing from another flow, leaves the ambient value as it is.
        if (ReferenceEquals(ambient.Value, this)) ambient.Value = previous;
    }
}
