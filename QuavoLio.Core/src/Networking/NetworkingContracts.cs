namespace QuavoLio.Core.Networking;

/// <summary>Hands out the signed-in account's access token, refreshed on demand.</summary>
public interface IAccessTokenProvider
{
    ValueTask<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken);
}

/// <summary>Where the product API is and how long its calls may wait.</summary>
public sealed record LookupApiOptions(Uri BaseUri)
{
    public TimeSpan TimeToFirstEventTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan ResponseHeadersTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public HttpRequestMessage CreateRequest(HttpMethod method, string relativePath) =>
        new(method, new Uri(BaseUri, relativePath));
}

/// <summary>One tracked product network call.</summary>
public readonly record struct ProductNetworkOperation(long Id);

public sealed class NullProductNetworkHealth : IProductNetworkHealth
{
    private NullProductNetworkHealth()
    {
    }

    public static NullProductNetworkHealth Instance { get; } = new();

    public ProductNetworkOperation Begin() => default;

    public void Succeeded(ProductNetworkOperation operation)
    {
    }

    public void Failed(ProductNetworkOperation operation, ProductNetworkFailure failure)
    {
    }
}
