/*
 * Maps each launch-at-login status to its analytics string, and any status not listed explicitly
 * becomes "unavailable".
 */
namespace QuavoLio.Core.Analytics;

public static class LaunchAtLoginAnalyticsValues
{
    public static string Value(this AnalyticsLaunchAtLoginStatus value) => value switch
    {
        AnalyticsLaunchAtLoginStatus.Enabled => "on",
        AnalyticsLaunchAtLoginStatus.Disabled => "off",
        AnalyticsLaunchAtLoginStatus.NeedsApproval => "needs_approval",
        _ => "unavailable"
    };
}
