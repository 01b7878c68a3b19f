using System;

namespace QuavoLio.Compatibility.Agent;

/// <summary>Provides the thin headless compatibility agent entry point without starting a WPF application.</summary>
internal static class Program
{
	/// <summary>Runs the single-session compatibility endpoint until its named channel terminates.</summary>
	/// <param name="args">Exact required `--session` and `--nonce` arguments.</param>
	/// <returns>Zero after clean endpoint termination; otherwise a generic nonzero failure status.</returns>
	[STAThread]
	internal static int Main(string[] args)
	{
		if (!CompatibilityAgentCommand.TryParse(args, out var command))
			return 2;
		try
		{
			return AgentRuntime.Run(command);
		}
		catch (Exception exception) when (exception is not StackOverflowException and not OutOfMemoryException)
		{
			return 1;
		}
	}
}
