/*
 * Models journey analytics events as immutable records nested under one abstract base, so callers
 * can switch on the concrete type, and pairs an event name with its parameter map for output.
 */
using System.Collections.Generic;

namespace QuavoLio.Core.Analytics;

public abstract record AnalyticsJourneyEvent
{
    public sealed record AuthShown(AnalyticsAuthMode Mode) : AnalyticsJourneyEvent;
    public sealed record SignedUp : AnalyticsJourneyEvent;
    public sealed record LoggedIn : AnalyticsJourneyEvent;

    public sealed record PermissionShown(AnalyticsPermissionKind Kind, bool Recovery) : AnalyticsJourneyEvent;
    public sealed record PermissionAction(
        AnalyticsPermissionKind Kind,
        AnalyticsPermissionAction Action,
        bool Recovery) : AnalyticsJourneyEvent;
    /// <summary>
    /// WaitSeconds is nullable, so a grant can be recorded without any wait value.
    /// </summary>
    public sealed record PermissionGranted(
        AnalyticsPermissionKind Kind,
        bool Recovery,
        int? WaitSeconds) : AnalyticsJourneyEvent;

    public sealed record SetupCompleted(AnalyticsLaunchAtLoginStatus LaunchAtLogin) : AnalyticsJourneyEvent;
    /// <summary>
    /// Every field after Kind has a default, so a bare Tutorial(kind) has no step, no target
    /// language, Changed false and DoneCount zero.
    /// </summary>
    public sealed record Tutorial(
        AnalyticsTutorialEventKind Kind,
        TranslationMethod? Step = null,
        string TargetLanguage = null,
        bool Changed = false,
        int DoneCount = 0) : AnalyticsJourneyEvent;
}

public sealed record AnalyticsJourneyEmission(
    string Name,
    IReadOnlyDictionary<string, object> Parameters);
