/*
 * Checks pure rule and serialization helpers with no I/O: diagnostic event JSON round trips, the
 * upload envelope format, new-user journey analytics, classification of enrollment failures,
 * startup mode selection after crashes, shortcut and settings normalization, and client health
 * reduction. Each test builds its inputs in memory. MemoryJourney stands in for the saved journey
 * state.
 */
using System.Net;
using QuavoLio.Core.Analytics;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.Input;
using QuavoLio.Core.Learning;
using QuavoLio.Core.Lifecycle;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Recovery;
using QuavoLio.Core.Settings;
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Tests.Core;

public class RulesTests
{
    [Fact]
    public void DiagnosticRecordsRoundTripAndUnknownValuesAreRefused()
    {
        var now = new DateTimeOffset(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);
        // The counters use nine distinct values, so swapping any two fields would break the
        // round-trip equality.
        var health = new InputHealthDiagnostic(now, DiagnosticSeverity.Warning, Guid.NewGuid(), Guid.NewGuid(), 3,
            new InputHealthCounters(1, 2, 3, 4, 5, 6, 7, 8, 9), 10, 11, 12);
        var parsed = Assert.IsType<InputHealthDiagnostic>(DiagnosticEventJson.Parse(DiagnosticEventJson.Serialize(health)));
        // The last constructor value (12) comes back as DispatcherRejections.
        Assert.Equal((health.Counters, 12L), (parsed.Counters, parsed.DispatcherRejections));

        var milestone = DiagnosticEventJson.Serialize(new MilestoneDiagnostic(now, DiagnosticSeverity.Information, Guid.NewGuid(), Guid.NewGuid(),
            DiagnosticMilestoneKind.LookupCompleted, 1, 2, 3, 4, DiagnosticMilestoneSubsystem.Network, DiagnosticMilestoneOutcome.Succeeded));
        // Swapping the serialized kind for 99, which is not one of its known values, makes Parse
        // throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => DiagnosticEventJson.Parse(milestone.Replace("\"kind\":2", "\"kind\":99")));

        var envelope = new UploadEnvelope(1, Guid.NewGuid(), "1.0.0", "26100", [new ClientStartedUpload(now, UploadLaunchKind.Startup, UploadClientMode.Safe, UploadSafeModeReason.CrashLoop, 1500)]);
        // Upload events are written with a dotted event name, an ISO timestamp with its offset and
        // lower-case enum values.
        Assert.Contains("\"event\":\"client.started\",\"timestamp\":\"2026-12-18T10:00:00+00:00\",\"launchKind\":\"startup\"", UploadEnvelopeJson.Serialize(envelope));
        // The same event with a much earlier timestamp is refused when it is constructed.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ClientStartedUpload(new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), UploadLaunchKind.Startup, UploadClientMode.Normal, UploadSafeModeReason.None, 1));
    }

    [Fact]
    public void JourneyReportsFirstEventsOnceAndEnrollmentFailuresMapToTheirKinds()
    {
        var emitted = new List<AnalyticsJourneyEmission>();
        // isExistingInstall is false, so this tracker treats the install as new and reports first
        // events.
        var tracker = new NewUserJourneyTracker(new MemoryJourney(), emitted.Add, isExistingInstall: false);
        tracker.AppLaunched();
        // The second launch emits nothing more; app_first_launch appears once.
        tracker.AppLaunched();
        tracker.Record(new AnalyticsJourneyEvent.PermissionAction(AnalyticsPermissionKind.ScreenRecording, AnalyticsPermissionAction.OpenSettings, false));
        tracker.Record(new AnalyticsJourneyEvent.Tutorial(AnalyticsTutorialEventKind.StepDone, TranslationMethod.Region));
        Assert.Equal(["app_first_launch", "permission_action", "tutorial_step_done"], emitted.Select(e => e.Name));
        // Enum values are emitted as snake_case parameter values.
        Assert.Equal(("screen_recording", "open_settings"), (emitted[1].Parameters["permission"], emitted[1].Parameters["action"]));
        // For a tutorial step, the translation method becomes the "step" parameter.
        Assert.Equal("region", emitted[2].Parameters["step"]);

        // 401 maps to Unauthenticated and 422 to InvalidEntry; a network exception maps to Network
        // and any other exception to Unavailable.
        Assert.Equal(EnrollmentFailureKind.Unauthenticated, EnrollmentFailureClassifier.Classify(new LearningApiException("x", HttpStatusCode.Unauthorized)));
        Assert.Equal(EnrollmentFailureKind.InvalidEntry, EnrollmentFailureClassifier.Classify(new LearningApiException("x", HttpStatusCode.UnprocessableEntity)));
        Assert.Equal(EnrollmentFailureKind.Network, EnrollmentFailureClassifier.Classify(new HttpRequestException()));
        Assert.Equal(EnrollmentFailureKind.Unavailable, EnrollmentFailureClassifier.Classify(new InvalidOperationException()));
        Assert.True(StartupHealthPolicy.IsHealthyMode(QuavoLio.Core.Lifecycle.StartupMode.OneShotNormal));
        Assert.False(StartupHealthPolicy.IsHealthyMode(QuavoLio.Core.Lifecycle.StartupMode.Safe));
    }

    [Fact]
    public void StartupShortcutSettingsAndHealthRulesHold()
    {
        var now = new DateTimeOffset(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);
        // Builds an attempt that started minutesAgo and has no clean exit or outcome recorded.
        StartupAttempt Crashed(int minutesAgo, QuavoLio.Core.Lifecycle.StartupMode mode) => new(1, Guid.NewGuid(), "1.0", now.AddMinutes(-minutesAgo), 0,
            mode, StartupLaunchReason.ExplicitLaunch, null, null, null, null, null);
        // A login (Background) launch that crashed counts as a crash of a normal start.
        var history = new StartupHealthHistory([Crashed(1, QuavoLio.Core.Lifecycle.StartupMode.Normal), Crashed(2, QuavoLio.Core.Lifecycle.StartupMode.Background)]);
        // Before ClassifyOpenAttempts the open attempts are not counted as crashes, so Normal is
        // still chosen.
        Assert.Equal(QuavoLio.Core.Lifecycle.StartupMode.Normal, history.SelectMode(now, QuavoLio.Core.Lifecycle.StartupMode.Normal));
        history.ClassifyOpenAttempts();
        // Once classified, the two recent crashes select Safe; ten minutes later the same history
        // allows Normal again.
        Assert.Equal(QuavoLio.Core.Lifecycle.StartupMode.Safe, history.SelectMode(now, QuavoLio.Core.Lifecycle.StartupMode.Normal));
        Assert.Equal(QuavoLio.Core.Lifecycle.StartupMode.Normal, history.SelectMode(now.AddMinutes(10), QuavoLio.Core.Lifecycle.StartupMode.Normal));
        // A Safe launch that exited cleanly no longer holds later launches in Safe mode.
        var safeExited = new StartupHealthHistory([Crashed(1, QuavoLio.Core.Lifecycle.StartupMode.Safe) with { CleanExitUtc = now }]);
        Assert.Equal(QuavoLio.Core.Lifecycle.StartupMode.Normal, safeExited.SelectMode(now, QuavoLio.Core.Lifecycle.StartupMode.Normal));

        Assert.True(ShortcutPolicy.IsValid(ShortcutBinding.ValidatedSelectDefault));
        // An invalid binding is replaced by the fallback passed as the second argument.
        Assert.Equal(ShortcutBinding.ValidatedDefault, ShortcutPolicy.Normalize(new ShortcutBinding(ShortcutKind.ModifierTap, 0x1D, ShortcutPolicy.Alt, "x"), ShortcutBinding.ValidatedDefault));
        // An undefined enum value (9) is reset to System, and the schema version is set to the
        // current one.
        var settings = AppSettingsNormalizer.Normalize(AppSettings.Default with { NetworkConnectionMode = (NetworkConnectionMode)9 });
        Assert.Equal((NetworkConnectionMode.System, AppSettingsNormalizer.CurrentSchemaVersion), (settings.NetworkConnectionMode, settings.SchemaVersion));

        using var health = new ClientHealthReducer();
        health.Report(new ClientHealthSignal(ClientHealthSubsystem.Network, 1, ClientHealthStatus.Failed, ClientHealthFailureCategory.Offline));
        Assert.Equal(ClientHealthKind.Offline, health.State.Kind);
        // A Healthy report whose second value (0) is below the failure's (1) leaves the state
        // Offline.
        health.Report(new ClientHealthSignal(ClientHealthSubsystem.Network, 0, ClientHealthStatus.Healthy));
        Assert.Equal(ClientHealthKind.Offline, health.State.Kind);
        // The Offline category is refused for the Capture subsystem when the signal is
        // constructed.
        Assert.Throws<ArgumentException>(() => new ClientHealthSignal(ClientHealthSubsystem.Capture, 1, ClientHealthStatus.Failed, ClientHealthFailureCategory.Offline));
    }

    /// <summary>
    /// Holds the journey state in memory so the tracker's once-only rules can be checked across
    /// calls.
    /// </summary>
    private sealed class MemoryJourney : IAnalyticsJourneyStateStore
    {
        private AnalyticsJourneyState state = new();
        public AnalyticsJourneyState Load() => state;
        public void Save(AnalyticsJourneyState value) => state = value;
    }
}
