/*
 * Defines the lookup analytics contract, a result record carrying status, timings and languages,
 * and a no-op implementation used as a shared singleton.
 */
namespace QuavoLio.Core.Analytics;

public interface IProductAnalytics
{
    void LookupTriggered();
    void LookupResult(AnalyticsLookupResult result);

    /// <summary>
    /// The default implementation discards the method and calls the parameterless overload, so
    /// implementers that ignore the method need not override it.
    /// </summary>
    void LookupTriggered(TranslationMethod method)
        => LookupTriggered();
}

public sealed record AnalyticsLookupResult(
    string Status,
    string? ErrorCode,
    int? RequestToFirstSseMilliseconds,
    int? FirstTokenMilliseconds,
    int? CompleteMilliseconds,
    string TargetLanguage,
    string? DetectedLanguage,
    AnalyticsRouting? Routing = null,
    TranslationMethod? Method = null);

public sealed class NullProductAnalytics : IProductAnalytics
{
    private NullProductAnalytics()
    {
    }

    public static NullProductAnalytics Instance { get; } = new();

    public void LookupTriggered()
    {
    }

    public void LookupResult(AnalyticsLookupResult result)
    {
    }
}
