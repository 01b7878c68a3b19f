/*
 * Defines the asynchronous contract that turns a physical trigger snapshot into an agent capture
 * outcome, with cancellation support.
 */
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

internal interface IAgentCaptureSource
{
	ValueTask<AgentCaptureOutcome> CaptureAsync(PhysicalTriggerSnapshot trigger, CancellationToken cancellationToken);
}
