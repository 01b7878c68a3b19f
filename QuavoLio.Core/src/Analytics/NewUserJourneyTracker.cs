/*
 * Records a user's first-run journey once, keeps milestone state in the store, and sends named
 * events with parameter dictionaries to the emit callback. The constructor loads the saved state.
 * For an existing install that has no recorded first launch, it marks first-install events as
 * excluded and the first translation as already reported. Every public method locks on gate,
 * changes state and saves it before emitting. That way a one-time milestone is persisted before
 * its event goes out. AppLaunched and TranslationSucceeded each fire at most once. Setup timing
 * comes from FirstLaunchAt, and first-translation timing comes from SetupCompletedAt.
 */
namespace QuavoLio.Core.Analytics;

/// <summary>
/// Persisted journey progress, where a null timestamp means that milestone has not happened yet.
/// </summary>
public sealed record AnalyticsJourneyState(
    DateTimeOffset? FirstLaunchAt = null,
    DateTimeOffset? SetupCompletedAt = null,
    bool FirstTranslationReported = false,
    AnalyticsPermissionKind[]? SetupGrantsReported = null,
    bool ExcludeFirstInstallEvents = false);

public sealed class NewUserJourneyTracker
{
    private readonly object gate = new();
    private readonly IAnalyticsJourneyStateStore store;
    private readonly Action<AnalyticsJourneyEmission> emit;
    private readonly TimeProvider clock;
    private readonly bool isExistingInstall;
    private AnalyticsJourneyState state;

    public NewUserJourneyTracker(
        IAnalyticsJourneyStateStore store,
        Action<AnalyticsJourneyEmission> emit,
        bool isExistingInstall,
        TimeProvider? timeProvider = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.emit = emit ?? throw new ArgumentNullException(nameof(emit));
        clock = timeProvider ?? TimeProvider.System;
        this.isExistingInstall = isExistingInstall;
        state = store.Load();
        // Only the case of an existing install that has never recorded a first launch reaches the
        // code below; a new install, or one that already has FirstLaunchAt, keeps the loaded state
        // unchanged.
        if (!(isExistingInstall && state.FirstLaunchAt is null)) return;
        state = state with
        {
            FirstTranslationReported = true,
            ExcludeFirstInstallEvents = true,
        };
        store.Save(state);
    }

    public void AppLaunched(DateTimeOffset? launchedAt = null)
    {
        lock (gate)
        {
            // The first call sets FirstLaunchAt, and any later call returns here, so
            // app_first_launch can fire once per stored state.
            if (state.FirstLaunchAt is not null) return;
            state = state with { FirstLaunchAt = launchedAt ?? clock.GetUtcNow() };
            store.Save(state);
            // Both checks are needed: the persisted exclusion flag still suppresses the event if a
            // later run passes isExistingInstall as false while FirstLaunchAt is still empty.
            if (!isExistingInstall && !state.ExcludeFirstInstallEvents)
                Log("app_first_launch");
        }
    }

    public void Record(AnalyticsJourneyEvent step)
    {
        ArgumentNullException.ThrowIfNull(step);
        lock (gate)
        {
            switch (step)
            {
                case AnalyticsJourneyEvent.AuthShown auth:
                    // Any auth mode other than Login or Register is reported as "reset".
                    Log("auth_shown", ("mode", auth.Mode switch
                    {
                        AnalyticsAuthMode.Login => "login",
                        AnalyticsAuthMode.Register => "register",
                        _ => "reset"
                    }));
                    break;
                case AnalyticsJourneyEvent.SignedUp:
                    Log("sign_up", ("method", "email"));
                    break;
                case AnalyticsJourneyEvent.LoggedIn:
                    Log("login", ("method", "email"));
                    break;
                case AnalyticsJourneyEvent.PermissionShown shown:
                    Log("permission_shown",
                        ("permission", Permission(shown.Kind)),
                        ("context", Context(shown.Recovery)));
                    break;
                case AnalyticsJourneyEvent.PermissionAction action:
                    Log("permission_action",
                        ("permission", Permission(action.Kind)),
                        ("action", action.Action == AnalyticsPermissionAction.OpenSettings ? "open_settings" : "restart"),
                        ("context", Context(action.Recovery)));
                    break;
                case AnalyticsJourneyEvent.PermissionGranted granted:
                {
                    // Setup-context grants are reported once per permission kind, while
                    // recovery-context grants are emitted every time without touching state.
                    if (!granted.Recovery)
                    {
                        // When SetupGrantsReported is null, the comparison gives null rather than
                        // true, so the first grant goes through.
                        if (state.SetupGrantsReported?.Contains(granted.Kind) == true) break;
                        state = state with
                        {
                            SetupGrantsReported = [.. state.SetupGrantsReported ?? [], granted.Kind],
                        };
                        store.Save(state);
                    }
                    var values = Parameters(
                        ("permission", Permission(granted.Kind)),
                        ("context", Context(granted.Recovery)));
                    // A missing or negative wait is left out of the parameters instead of being
                    // sent.
                    if (granted.WaitSeconds is { } waitSeconds and >= 0)
                        values["wait_s"] = waitSeconds;
                    Emit("permission_granted", values);
                    break;
                }
                case AnalyticsJourneyEvent.SetupCompleted completed:
                {
                    // Unlike the other milestones, this one is not guarded: each SetupCompleted
                    // overwrites SetupCompletedAt and emits again.
                    var now = clock.GetUtcNow();
                    state = state with { SetupCompletedAt = now };
                    store.Save(state);
                    var values = Parameters(
                        ("launch_at_login", completed.LaunchAtLogin.Value()));
                    // setup_s is omitted when no first launch was recorded. For example, a launch
                    // at 10:00:00 and completion at 10:01:30.5 gives 90.
                    if (Seconds(state.FirstLaunchAt, now) is { } setupSeconds)
                        values["setup_s"] = setupSeconds;
                    Emit("setup_completed", values);
                    break;
                }
                case AnalyticsJourneyEvent.Tutorial tutorial:
                    RecordTutorial(tutorial);
                    break;
            }
        }
    }

    public void TranslationSucceeded(TranslationMethod method)
    {
        lock (gate)
        {
            // Existing installs had this flag set by the constructor, so they never emit
            // first_translation.
            if (state.FirstTranslationReported) return;
            state = state with { FirstTranslationReported = true };
            store.Save(state);
            var values = Parameters(("kind", method.Value()));
            // since_setup_s is left out if setup never completed.
            if (Seconds(state.SetupCompletedAt, clock.GetUtcNow()) is { } sinceSetup)
                values["since_setup_s"] = sinceSetup;
            Emit("first_translation", values);
        }
    }

    private void RecordTutorial(AnalyticsJourneyEvent.Tutorial tutorial)
    {
        switch (tutorial.Kind)
        {
            case AnalyticsTutorialEventKind.Began:
                Log("tutorial_begin");
                break;
            case AnalyticsTutorialEventKind.TargetLanguageConfirmed:
                // A language value that fails IsIdentifier drops the whole step event.
                if (!IsIdentifier(tutorial.TargetLanguage)) break;
                Log("tutorial_step_done",
                    ("step", "target_language"),
                    ("target_language", tutorial.TargetLanguage),
                    ("changed", tutorial.Changed ? "yes" : "no"));
                break;
            // When Step is null, none of these guarded cases match and nothing is logged.
            case AnalyticsTutorialEventKind.StepDone when tutorial.Step is { } step:
                Log("tutorial_step_done", ("step", step.Value()));
                break;
            case AnalyticsTutorialEventKind.StepSkipped when tutorial.Step is { } step:
                Log("tutorial_step_skipped", ("step", step.Value()));
                break;
            case AnalyticsTutorialEventKind.Skipped when tutorial.Step is { } step:
                Log("tutorial_skipped", ("step", step.Value()));
                break;
            case AnalyticsTutorialEventKind.Completed:
                // A completion count outside 0 to 4 drops the event.
                if (tutorial.DoneCount is >= 0 and <= 4)
                    Log("tutorial_complete", ("done_count", tutorial.DoneCount));
                break;
        }
    }

    /// <summary>
    /// Returns whole elapsed seconds, rounded down, or null when there is no start. A negative
    /// span, such as a clock set backwards, clamps to 0, and a very large span clamps to
    /// int.MaxValue.
    /// </summary>
    private static int? Seconds(DateTimeOffset? since, DateTimeOffset until)
    {
        if (since is null) return null;
        return (int)Math.Clamp(
            Math.Floor((until - since.Value).TotalSeconds),
            0,
            int.MaxValue);
    }

    /// <summary>
    /// Any kind other than Accessibility or ScreenRecording is reported as
    /// "administrator_compatibility".
    /// </summary>
    private static string Permission(AnalyticsPermissionKind kind) => kind switch
    {
        AnalyticsPermissionKind.Accessibility => "accessibility",
        AnalyticsPermissionKind.ScreenRecording => "screen_recording",
        _ => "administrator_compatibility"
    };

    private static string Context(bool recovery) => recovery ? "recovery" : "setup";

    /// <summary>
    /// With no pairs passed, the event is emitted with an empty parameter dictionary.
    /// </summary>
    private void Log(string name, params (string Name, object Value)[] values)
        => Emit(name, Parameters(values));

    private void Emit(string name, IReadOnlyDictionary<string, object> parameters)
        => emit(new AnalyticsJourneyEmission(name, parameters));

    /// <summary>
    /// ToDictionary throws if two pairs share a name, so each parameter name must be unique within
    /// one event.
    /// </summary>
    private static Dictionary<string, object> Parameters(params (string Name, object Value)[] values)
        => values.ToDictionary(v => v.Name, v => v.Value);

    /// <summary>
    /// Accepts 1 to 36 characters drawn only from ASCII letters, digits, underscore and hyphen:
    /// "en-US" passes, while an empty string or "zh Hans" fails.
    /// </summary>
    private static bool IsIdentifier(string? value)
        => value is { Length: > 0 and <= 36 }
            && value.All(
                c => c is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_' or '-');
}
