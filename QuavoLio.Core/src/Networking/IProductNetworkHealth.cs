/*
 * Begin returns the operation that Succeeded or Failed later takes, so each report follows a
 * Begin.
 */
namespace QuavoLio.Core.Networking;

public enum ProductNetworkFailure
{
    Offline,
    AuthenticationRequired,
    Interrupted
}

public interface IProductNetworkHealth
{
    ProductNetworkOperation Begin();

    void Succeeded(ProductNetworkOperation operation);

    void Failed(
        ProductNetworkOperation operation,
        ProductNetworkFailure failure);
}
