/*
 * Accepts control-pipe connections in a loop and gives each one its own serving task. That task
 * validates the client once, then repeatedly reads a request frame, dispatches it and writes back
 * the encoded response, until the client goes away or cancellation is requested. Only one
 * unconnected instance waits at a time, and a new one is created after every connection. On
 * Windows the pipe's access list gives LocalSystem full control and authenticated users read and
 * write.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Service;

/// <summary>Serves the control pipe: one validated caller a connection, one answer a request frame.</summary>
internal sealed class CompatibilityPipeServer(CompatibilityRequestDispatcher dispatcher, CompatibilityCallerValidator validator)
{
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var clients = new List<Task>();
        while (!cancellationToken.IsCancellationRequested)
        {
            // Each connected instance belongs to its serving task, so every accept needs a fresh
            // instance; MaxAllowedServerInstances lets them coexist.
            var pipe = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                // A failed wait disposes the unconnected instance. An IOException retries with a
                // new one, and cancellation ends the loop.
                await pipe.DisposeAsync().ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested) break;
                continue;
            }
            // Finished client tasks are pruned here, so the list only holds connections that may
            // still be running.
            clients.RemoveAll(client => client.IsCompleted);
            clients.Add(ServeAsync(pipe, cancellationToken));
        }
        // Waits for the open connections, which see the same token. ServeAsync swallows its
        // expected exceptions, so only other exceptions surface here.
        await Task.WhenAll(clients).ConfigureAwait(false);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            // A caller that fails validation is closed by the disposal, without any reply.
            if (!validator.TryValidate(pipe, out var caller)) return;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Requests on one connection are handled strictly one after another. A
                    // protocol, IO, cancellation or disposal exception ends the connection
                    // silently.
                    var request = await CompatibilityFrameCodec.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
                    var response = await dispatcher.DispatchAsync(caller, request, cancellationToken).ConfigureAwait(false);
                    await pipe.WriteAsync(CompatibilityFrameCodec.Encode(response), cancellationToken).ConfigureAwait(false);
                    await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is CompatibilityProtocolException or IOException
                or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>Signed-in users may connect; each connection is still bound to its caller's session.</summary>
    private static NamedPipeServerStream CreatePipe()
    {
        // Off Windows the pipe is created without an access list.
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(CompatibilityPipeNames.Control, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(CompatibilityPipeNames.Control, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
