/*
 * Connection mode, plus contracts to resolve a host and to open a stream to an address.
 */
using System.IO;
using System.Net;

namespace QuavoLio.Core.Networking;

public enum NetworkConnectionMode
{
    System,
    Direct
}

public interface IDirectSocketConnector
{
    ValueTask<Stream> ConnectAsync(
        IPAddress address,
        int port,
        CancellationToken cancellationToken);

    /// <summary>
    /// This overload takes several candidate addresses for one port; the contract fixes no order
    /// for trying them.
    /// </summary>
    ValueTask<Stream> ConnectAsync(
        IReadOnlyList<IPAddress> addresses,
        int port,
        CancellationToken cancellationToken);
}

public interface IDirectDnsResolver
{
    ValueTask<IReadOnlyList<IPAddress>> ResolveAsync(
        string host,
        CancellationToken cancellationToken);
}
