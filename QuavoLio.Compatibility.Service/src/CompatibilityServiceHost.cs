/*
 * Runs the compatibility Windows service under a fixed service name. On start it launches a pipe
 * server in a background task, and that server hands requests to a dispatcher. The dispatcher
 * shares one session lifecycle object with the session-change handler, which suspends or resumes
 * state per session id. Stop and shutdown cancel a shared token, wait briefly for the server, then
 * dispose the dispatcher and the lifecycle. Startup also records health for a pending update whose
 * version matches the running assembly.
 */
using System.ServiceProcess;
using QuavoLio.Compatibility.Platform;
using Protocol = QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Service;

internal sealed class CompatibilityServiceHost : ServiceBase
{
    public const string FixedServiceName = "QuavoLioCompatibility";

    private readonly CompatibilityRequestDispatcher dispatcher;

    private Task? serverTask;
    private readonly CancellationTokenSource stopping = new();
    private readonly CompatibilitySessionLifecycle lifecycle = new();

    public CompatibilityServiceHost()
    {
        // The dispatcher gets the same lifecycle instance that OnSessionChange drives, so suspend
        // and resume calls change the state that requests see.
        dispatcher = new CompatibilityRequestDispatcher(lifecycle);
        ServiceName = FixedServiceName;
        CanStop = true;
        CanShutdown = true;
        CanPauseAndContinue = false;
        CanHandleSessionChangeEvent = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        CompatibilityPipeServer server = new(dispatcher, new CompatibilityCallerValidator());
        // RunAsync runs on the thread pool so OnStart returns at once; the token it gets is
        // cancelled in OnStop.
        serverTask = Task.Run(() => server.RunAsync(stopping.Token));
        PublishPendingUpdateHealth();
    }

    protected override void OnStop()
    {
        stopping.Cancel();
        // The wait is capped at three seconds, and an AggregateException from a faulted or
        // cancelled server task is swallowed, so the disposal below still runs.
        try { serverTask?.Wait(TimeSpan.FromSeconds(3)); }
        catch (AggregateException) { }
        dispatcher.Dispose();
        lifecycle.Dispose();
    }

    protected override void OnShutdown()
    {
        OnStop();
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        switch (changeDescription.Reason)
        {
            case SessionChangeReason.ConsoleDisconnect:
            case SessionChangeReason.RemoteDisconnect:
            case SessionChangeReason.SessionLock:
                // Disconnect and lock keep medium ownership, and only logoff releases it; reasons
                // not listed make no lifecycle call.
                lifecycle.Suspend(changeDescription.SessionId, releaseMediumOwnership: false);
                break;
            case SessionChangeReason.SessionLogoff:
                lifecycle.Suspend(changeDescription.SessionId, releaseMediumOwnership: true);
                break;
            case SessionChangeReason.ConsoleConnect:
            case SessionChangeReason.RemoteConnect:
            case SessionChangeReason.SessionUnlock:
                lifecycle.Resume(changeDescription.SessionId);
                break;
        }
        base.OnSessionChange(changeDescription);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { stopping.Dispose(); lifecycle.Dispose(); }
        base.Dispose(disposing);
    }

    private static void PublishPendingUpdateHealth()
    {
        ProtectedUpdateTransactionStore store = new();
        ProtectedUpdateTransactionRecord? record = store.ReadAnyPending();
        Protocol.MachineVersion version = Protocol.MachineVersion.FromAssemblyVersion(typeof(CompatibilityServiceHost).Assembly.GetName().Version);
        // Health is written only when a pending record exists and its version equals the running
        // assembly's version.
        if (record is not null && record.Version == version)
        {
            store.WriteHealth(record.HealthNonce, version);
        }
    }
}
