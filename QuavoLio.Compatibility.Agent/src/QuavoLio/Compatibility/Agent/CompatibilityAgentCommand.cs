using System.Buffers.Text;

namespace QuavoLio.Compatibility.Agent;

/// <summary>Represents the command-line contract between the main app and headless compatibility agent.</summary>
/// <param name="SessionId">Dedicated interactive user session identifier.</param>
/// <param name="Nonce">One-use lowercase hexadecimal endpoint nonce without delimiters.</param>
internal sealed record CompatibilityAgentCommand(int SessionId, string Nonce)
{
	/// <summary>Gets the endpoint nonce represented by the immutable command material.</summary>
	public Guid EndpointNonce => Guid.ParseExact(Nonce, "N");

	/// <summary>Tries to parse the required arguments without reflective command-line binding.</summary>
	/// <param name="args">Command-line arguments.</param>
	/// <param name="command">Parsed command when the method returns true.</param>
	/// <returns>True for an exact `--session <id> --nonce <32 lowercase hex>` command.</returns>
	public static bool TryParse(string[] args, out CompatibilityAgentCommand command)
	{
		command = new(0, string.Empty);
		if (args is not { Length: 4 } || args[0] != "--session" || args[2] != "--nonce")
			return false;
		var sessionText = args[1];
		var nonce = args[3];
		if (!int.TryParse(sessionText, out var sessionId)
			|| sessionId <= 0
			|| nonce.Length != 32
			|| nonce.Any(static character => character is < '0' or > '9' and < 'a' or > 'f'))
			return false;
		command = new(sessionId, nonce);
		return true;
	}
}
