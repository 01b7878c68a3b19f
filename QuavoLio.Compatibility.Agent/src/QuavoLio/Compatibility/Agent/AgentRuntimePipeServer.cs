/*
 * Creates a single-instance named pipe and waits for one client. It then loops: each frame is
 * read, frames for other sessions are dropped, the rest go to handleFrame, and any reply is
 * written through PublishAsync. The live stream is kept in connection so that PublishAsync can
 * also be called from elsewhere while the loop runs. writeGate serializes every write, so replies
 * and outside publications never interleave. Once a client has connected, any exit from the loop
 * clears connection before onDisconnect runs.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Agent;

/// <summary>
/// Serves the session's runtime pipe to the app: frames of this session are handed to the router and
/// its answers written back; published frames go out on the same connection. It ends when the app
/// disconnects.
/// </summary>
internal sealed class AgentRuntimePipeServer
{
    private readonly CompatibilityAgentCommand command;
    private readonly CompatibilityTokenSnapshot current;
    private readonly Func<RuntimeFrame, CancellationToken, ValueTask<RuntimeFrame?>> handleFrame;
    private readonly Func<CancellationToken, ValueTask> onDisconnect;
    /// <summary>
    /// Admits one writer at a time, so the bytes of two frames from different callers cannot mix on
    /// the stream.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// Null until a client connects and again after it leaves. It is accessed through Volatile
    /// because PublishAsync may run on another thread than the read loop.
    /// </summary>
    private Stream? connection;

    public AgentRuntimePipeServer(
        CompatibilityAgentCommand command,
        CompatibilityTokenSnapshot current,
        Func<RuntimeFrame, CancellationToken, ValueTask<RuntimeFrame?>> handleFrame,
        Func<CancellationToken, ValueTask> onDisconnect)
    {
        this.command = command ?? throw new ArgumentNullException(nameof(command));
        this.current = current;
        this.handleFrame = handleFrame ?? throw new ArgumentNullException(nameof(handleFrame));
        this.onDisconnect = onDisconnect ?? throw new ArgumentNullException(nameof(onDisconnect));
    }

    /// <summary>The pipe exists when this returns; the task ends with the connection.</summary>
    public Task RunAsync(CancellationToken cancellationToken) => ServeAsync(CreatePipe(), cancellationToken);

    private async Task ServeAsync(Stream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            if (pipe is NamedPipeServerStream server)
            {
                // If cancellation fires here, the exception escapes before the try, so
                // onDisconnect does not run when no client ever connected.
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            Volatile.Write(ref connection, pipe);
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var frame = await RuntimeFrameCodec.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
                    // A frame carrying another session id is skipped without a reply.
                    if (frame.SessionId != command.SessionId) continue;
                    if (await handleFrame(frame, cancellationToken).ConfigureAwait(false) is { } response)
                    {
                        await PublishAsync(response, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception exception) when (exception is CompatibilityProtocolException or IOException)
            {
            }
            finally
            {
                Volatile.Write(ref connection, null);
                // Receives the same token, which is already cancelled when the loop ended through
                // cancellation.
                await onDisconnect(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async ValueTask PublishAsync(RuntimeFrame frame, CancellationToken cancellationToken)
    {
        var bytes = RuntimeFrameCodec.Encode(frame);
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Throws InvalidOperationException when called before a client connects or after it
            // has left.
            var pipe = Volatile.Read(ref connection) ?? throw new InvalidOperationException("No app is connected to the runtime pipe.");
            await pipe.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeGate.Release();
        }
    }

    /// <summary>One connection, for the session's user only.</summary>
    private NamedPipeServerStream CreatePipe()
    {
        // The pipe name is built from the command's session id and endpoint nonce.
        var name = CompatibilityPipeNames.Runtime(command.SessionId, command.EndpointNonce);
        // Off Windows, or when the user SID is unknown, the pipe is created with default security.
        if (!OperatingSystem.IsWindows() || current.UserSid is null)
        {
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        // The only access rule allows read/write for the session user's SID. With at most one
        // server instance, no second pipe instance can exist under this name.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(current.UserSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
