/*
 * Immutable record of one launch-at-login change: the new state, its source and its result.
 */
namespace QuavoLio.Core.Analytics;

public sealed record AnalyticsLaunchAtLoginChange(
    bool Enabled,
    AnalyticsLaunchAtLoginSource Source,
    AnalyticsLaunchAtLoginResult Result);
