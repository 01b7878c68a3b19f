/*
 * Maps each route to its probe host and URI, and recognizes and rewrites absolute https URIs that
 * point at a route host under the /quavolio/ path.
 */
namespace QuavoLio.Core.Networking.Routing;

public static class NetworkRoutes
{
    public static IReadOnlyList<NetworkRoute> All { get; } = [NetworkRoute.Direct, NetworkRoute.Cloudflare];
    public static string Host(this NetworkRoute route) => route switch
    {
        NetworkRoute.Direct => "api.direct-route.example",
        NetworkRoute.Cloudflare => "api.relay-route.example",
        _ => throw new ArgumentOutOfRangeException(nameof(route)),
    };
    /// <summary>
    /// Any value other than Direct maps to Direct.
    /// </summary>
    public static NetworkRoute Other(this NetworkRoute route) => route is NetworkRoute.Direct ? NetworkRoute.Cloudflare : NetworkRoute.Direct;
    public static Uri ProbeUri(this NetworkRoute route) => new($"https://{Host(route)}/quavolio/v1/network/probe");
    public static NetworkRoute? Matching(Uri? uri)
    {
        // Only absolute https URIs without user info and under /quavolio/ can match; the host must
        // then equal a route host exactly, or the result is null.
        if (uri is not { IsAbsoluteUri: true, Scheme: "https" }
            || uri.UserInfo.Length != 0 || !uri.AbsolutePath.StartsWith("/quavolio/", StringComparison.Ordinal)) return null;
        return All.Cast<NetworkRoute?>().FirstOrDefault(route => string.Equals(route!.Value.Host(), uri.Host, StringComparison.Ordinal));
    }
    public static Uri ReplacingHost(this NetworkRoute route, Uri uri)
    {
        var source = Matching(uri);
        if (source is null || source == route) return uri;
        const string prefix = "https://";
        var text = uri.OriginalString; var oldPrefix = prefix + source.Value.Host();
        return text.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase)
            ? new(prefix + route.Host() + text[oldPrefix.Length..])
            : uri;
    }
}
