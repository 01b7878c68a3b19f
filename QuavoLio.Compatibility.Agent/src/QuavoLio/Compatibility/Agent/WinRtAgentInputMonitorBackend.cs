/*
 * Holds the native InputMonitor used by this partial backend class.
 */
namespace QuavoLio.Compatibility.Agent;

internal sealed partial class WinRtAgentInputMonitorBackend
{
    private readonly QuavoLio.Native.InputMonitor monitor;
}
