/*
 * Pull a snapshot with ReadSnapshot or subscribe to change events; dispose the monitor when done.
 */
namespace QuavoLio.Core.Networking.Routing;

public interface INetworkRoutingEnvironmentMonitor : IDisposable
{
    NetworkRoutingEnvironmentSnapshot ReadSnapshot();

    event Action<NetworkRoutingEnvironmentSnapshot>? Changed;

    event Action? ProxySettingsChanged;

    event Action<string?>? WifiNetworkChanged;
}
