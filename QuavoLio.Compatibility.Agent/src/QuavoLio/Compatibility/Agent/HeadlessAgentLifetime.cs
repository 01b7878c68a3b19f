namespace QuavoLio.Compatibility.Agent;

/// <summary>Owns headless lifetime signaling without constructing WPF application objects.</summary>
internal sealed class HeadlessAgentLifetime : IDisposable
{
	private readonly CancellationTokenSource source = new();

	/// <summary>Gets the cancellation token observed by the compatibility service loop.</summary>
	public CancellationToken Token => source.Token;
	/// <summary>Requests service shutdown from an agent-local console or service termination signal.</summary>
	public void Stop() => source.Cancel();
	/// <summary>Blocks the headless host until shutdown is requested without starting a Dispatcher loop.</summary>
	public void Wait() => source.Token.WaitHandle.WaitOne();
	/// <summary>Releases the cancellation source.</summary>
	public void Dispose() => source.Dispose();
}
