/*
 * Tests for the compatibility service: how the request dispatcher answers control requests, how
 * refused launches turn into error states, the signed-update upload flow, session-change decisions
 * and relaunch after a crash. The session lifecycle is built from delegates that read this class's
 * mutable fields (launches, sessionUser, decision, agentRunning), so a test steers launches, user
 * lookup and agent liveness by setting those fields before or between calls. Each test instance
 * gets its own temporary root and RSA key, and Dispose removes both.
 */
using System.Security.Cryptography;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;
using QuavoLio.Compatibility.Service;
using QuavoLio.Tests.Platform;

namespace QuavoLio.Tests.Service;

/// <summary>
/// xUnit does not run tests of one named collection in parallel with each other, which matters here
/// because the self-test swaps the process-wide Console.Out.
/// </summary>
[Collection("Console")]
public class ServiceTests : IDisposable
{
    /// <summary>
    /// SID-shaped user shared by the default caller, the session-user delegate and successful
    /// launch results, so requests from Caller pass the same-user checks.
    /// </summary>
    private const string Ada = "S-1-5-21-1-2-3-1001";
    /// <summary>
    /// Default caller used by Send and by direct lifecycle calls unless a test passes another
    /// caller.
    /// </summary>
    private static readonly CompatibilityCaller Caller = new(4242, 1, Ada);
    /// <summary>
    /// File names the package verifier is built to expect; a package built with an extra file
    /// beyond these is refused.
    /// </summary>
    private static readonly string[] Payload = ["payload.json", "QuavoLio.Compatibility.Service.dll"];
    /// <summary>
    /// A new Guid per test instance keeps staging directories of different tests apart.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), $"quavolio-service-{Guid.NewGuid():N}");
    /// <summary>
    /// The only signing key the dispatcher's verifier trusts; packages signed by any other key fail
    /// to commit.
    /// </summary>
    private readonly RSA key = RSA.Create(2048);
    /// <summary>
    /// Records the nonce of every launch in order, so tests can count launches and compare nonces
    /// with the runtime descriptor.
    /// </summary>
    private readonly List<string> launches = [];
    private string? sessionUser = Ada;
    private CompatibilityLaunchDecision decision = CompatibilityLaunchDecision.Allowed;
    private bool agentRunning = true;

    /// <summary>
    /// The staging stores write under root, so it must exist before any transaction is built.
    /// </summary>
    public ServiceTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        key.Dispose();
        // Recursive delete also removes the staging and extraction directories created under root.
        Directory.Delete(root, recursive: true);
    }

    /// <summary>The lifecycle as the service builds it, with the Windows launch, readiness pipe and session token handed in.</summary>
    private CompatibilityRequestDispatcher Dispatcher()
    {
        var updates = new MachineUpdateTransaction(new MachineUpdateStagingStore(Path.Combine(root, "staging")),
            new MachineUpdatePackageVerifier(Payload, SignedPackage.Trust(key)), () => new MachineVersion(1, 1, 0, 0));
        return new CompatibilityRequestDispatcher(Lifecycle(), updates);
    }

    /// <summary>
    /// The launch delegate gives process id 7000 plus the session, so session 1 yields the 7001 the
    /// tests expect; a refused decision yields no process, the decision itself, code 5 and an empty
    /// user.
    /// </summary>
    private CompatibilitySessionLifecycle Lifecycle() =>
        new(
            (session, nonce) =>
            {
                launches.Add(nonce);
                return decision == CompatibilityLaunchDecision.Allowed
                    ? new CompatibilityAgentLaunchResult(new CompatibilityAgentProcess(7000 + session, IntPtr.Zero), decision, 0, Ada)
                    : new CompatibilityAgentLaunchResult(null, decision, 5, string.Empty);
            },
            (_, _, _, _) => Task.FromResult(new RuntimeReadiness(RuntimeProtocol.Version, RuntimeCapabilities.Bridge,
                RuntimeReadinessFlags.RuntimeEndpoint | RuntimeReadinessFlags.TriggerEndpoint)),
            _ => sessionUser,
            _ => agentRunning);

    /// <summary>
    /// Every frame carries request id 9 and session 1 unless overridden, with an empty payload when
    /// none is given.
    /// </summary>
    private static Task<CompatibilityFrame> Send(CompatibilityRequestDispatcher dispatcher, CompatibilityOperation operation, byte[]? payload = null,
        CompatibilityCaller? caller = null, int session = 1) =>
        dispatcher.DispatchAsync(caller ?? Caller, new CompatibilityFrame(operation, 9, session, payload ?? []), CancellationToken.None);

    /// <summary>
    /// Fails the test unless the reply is an Error frame, then decodes its error code.
    /// </summary>
    private static CompatibilityErrorCode ErrorOf(CompatibilityFrame frame)
    {
        Assert.Equal(CompatibilityOperation.Error, frame.Operation);
        return CompatibilityPayloadCodec.DecodeError(frame.Payload);
    }

    [Fact]
    public void SelfTestPrintsItsPassLineAndUnknownArgumentsExitTwo()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            // Exit code 0 for the self-test and 2 for an unrecognised argument.
            Assert.Equal(0, QuavoLio.Compatibility.Service.Program.Main(["--self-test"]));
            Assert.Equal(2, QuavoLio.Compatibility.Service.Program.Main(["--install"]));
        }
        finally
        {
            // Restored in finally so a failing assertion cannot leave the console redirected for
            // later tests.
            Console.SetOut(previous);
        }
        // Trimmed output must equal the pass line exactly, so the rejected argument must not write
        // anything to Console.Out.
        Assert.Equal("COMPATIBILITY_SERVICE_SELF_TEST_PASS", output.ToString().Trim());
    }

    [Fact]
    public async Task EachControlRequestIsAnsweredForItsCallerOnly()
    {
        using var dispatcher = Dispatcher();
        var status = await Send(dispatcher, CompatibilityOperation.GetStatus);
        // The reply echoes the request id 9 and uses the Status operation.
        Assert.Equal((CompatibilityOperation.Status, 9u), (status.Operation, status.RequestId));
        Assert.Equal(AdministratorCompatibilityState.Off, CompatibilityPayloadCodec.DecodeStatus(status.Payload).State);

        var started = CompatibilityPayloadCodec.DecodeStatus((await Send(dispatcher, CompatibilityOperation.StartCurrentSessionAgent)).Payload);
        Assert.Equal((AdministratorCompatibilityState.On, 7001, true), (started.State, started.AgentProcessId, started.CanToggle));

        var descriptor = CompatibilityPayloadCodec.DecodeRuntimeDescriptor((await Send(dispatcher, CompatibilityOperation.GetRuntimeDescriptor)).Payload);
        // The descriptor's endpoint nonce is the string handed to the launch delegate, parsed in
        // the 32-digit "N" form.
        Assert.Equal((7001, 1, Guid.ParseExact(launches[0], "N")), (descriptor.AgentProcessId, descriptor.SessionId, descriptor.EndpointNonce));

        Assert.Equal(CompatibilityOperation.Acknowledged, (await Send(dispatcher, CompatibilityOperation.CommitRuntimeOwnership, RuntimePayloadCodec.EncodeOwnershipEpoch(1))).Operation);
        // Committing runtime epoch 1 a second time is refused.
        Assert.Equal(CompatibilityErrorCode.InvalidRequest, ErrorOf(await Send(dispatcher, CompatibilityOperation.CommitRuntimeOwnership, RuntimePayloadCodec.EncodeOwnershipEpoch(1))));
        Assert.Equal(CompatibilityOperation.Acknowledged, (await Send(dispatcher, CompatibilityOperation.CommitMediumOwnership, RuntimePayloadCodec.EncodeOwnershipEpoch(2))).Operation);
        Assert.Equal(CompatibilityOperation.Acknowledged, (await Send(dispatcher, CompatibilityOperation.ReportRuntimeHealth,
            CompatibilityPayloadCodec.EncodeRuntimeReadiness(new RuntimeReadiness(4, RuntimeCapabilities.Bridge, RuntimeReadinessFlags.RuntimeEndpoint)))).Operation);

        // Another session's frame, and another user of the same session, are refused.
        Assert.Equal(CompatibilityErrorCode.CrossSession, ErrorOf(await Send(dispatcher, CompatibilityOperation.GetStatus, session: 2)));
        // Same session as Caller but a different user.
        var bo = new CompatibilityCaller(5151, 1, "S-1-5-21-1-2-3-1002");
        Assert.Equal(CompatibilityErrorCode.CrossSession, ErrorOf(await Send(dispatcher, CompatibilityOperation.StopCurrentSessionAgent, caller: bo)));
        // For the other user the descriptor request yields InvalidRequest rather than
        // CrossSession.
        Assert.Equal(CompatibilityErrorCode.InvalidRequest, ErrorOf(await Send(dispatcher, CompatibilityOperation.GetRuntimeDescriptor, caller: bo)));
        // Status is a reply operation, so sending it as a request is refused.
        Assert.Equal(CompatibilityErrorCode.InvalidRequest, ErrorOf(await Send(dispatcher, CompatibilityOperation.Status)));
        // A two-byte payload is not a valid ownership epoch.
        Assert.Equal(CompatibilityErrorCode.InvalidRequest, ErrorOf(await Send(dispatcher, CompatibilityOperation.CommitRuntimeOwnership, [1, 2])));

        var stopped = CompatibilityPayloadCodec.DecodeStatus((await Send(dispatcher, CompatibilityOperation.StopCurrentSessionAgent)).Payload);
        // Stopping clears the agent process id to 0.
        Assert.Equal((AdministratorCompatibilityState.Off, 0), (stopped.State, stopped.AgentProcessId));
    }

    [Fact]
    public async Task RefusedLaunchesBecomeRepairOrUnavailableStates()
    {
        decision = CompatibilityLaunchDecision.UntrustedPublisher;
        using var dispatcher = Dispatcher();
        // An untrusted publisher makes Start fail with RepairRequired, and the status then stays
        // in that state with toggling disabled.
        Assert.Equal(CompatibilityErrorCode.RepairRequired, ErrorOf(await Send(dispatcher, CompatibilityOperation.StartCurrentSessionAgent)));
        var status = CompatibilityPayloadCodec.DecodeStatus((await Send(dispatcher, CompatibilityOperation.GetStatus)).Payload);
        Assert.Equal((AdministratorCompatibilityState.RepairRequired, false), (status.State, status.CanToggle));

        decision = CompatibilityLaunchDecision.NoLinkedAdministratorToken;
        // A fresh dispatcher, because the first one keeps its RepairRequired state.
        using var standardUser = Dispatcher();
        Assert.Equal(CompatibilityErrorCode.UnavailableForAccount, ErrorOf(await Send(standardUser, CompatibilityOperation.StartCurrentSessionAgent)));
    }

    [Fact]
    public async Task SignedUpdateIsBegunAppendedAndCommittedAndBadPackagesAreRefused()
    {
        using var dispatcher = Dispatcher();
        // Begins a transaction, appends the file in 1000-byte chunks at their offsets and returns
        // the commit reply's operation; a 2500-byte file is sent at offsets 0, 1000 and 2000, the
        // last chunk holding 500 bytes.
        async Task<CompatibilityOperation> Upload((string Path, MachineUpdateBegin Begin) package)
        {
            var begin = await Send(dispatcher, CompatibilityOperation.BeginSignedUpdate, MachineUpdatePayloadCodec.EncodeBegin(package.Begin));
            Assert.Equal(CompatibilityOperation.Acknowledged, begin.Operation);
            var bytes = File.ReadAllBytes(package.Path);
            for (var offset = 0; offset < bytes.Length; offset += 1000)
            {
                var append = new MachineUpdateAppend(package.Begin.TransactionId, offset, bytes[offset..Math.Min(offset + 1000, bytes.Length)]);
                Assert.Equal(CompatibilityOperation.Acknowledged, (await Send(dispatcher, CompatibilityOperation.AppendSignedUpdateBytes, MachineUpdatePayloadCodec.EncodeAppend(append))).Operation);
            }
            return (await Send(dispatcher, CompatibilityOperation.CommitSignedUpdate, MachineUpdatePayloadCodec.EncodeIdentity(package.Begin.TransactionId))).Operation;
        }

        Assert.Equal(CompatibilityOperation.Acknowledged, await Upload(SignedPackage.Build(root, key, Payload)));
        // Exactly one extracted payload.json must exist anywhere under staging after the accepted
        // upload.
        Assert.Equal("content of payload.json", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "staging"), "payload.json", SearchOption.AllDirectories).Single()));

        using var stranger = RSA.Create(2048);
        Assert.Equal(CompatibilityOperation.Error, await Upload(SignedPackage.Build(root, stranger, Payload)));
        var wrongHash = SignedPackage.Build(root, key, Payload);
        // Same signed package, but the declared Sha256 no longer matches its bytes.
        Assert.Equal(CompatibilityOperation.Error, await Upload(wrongHash with { Begin = wrongHash.Begin with { Sha256 = new byte[32] } }));
        Assert.Equal(CompatibilityOperation.Error, await Upload(SignedPackage.Build(root, key, Payload, extra: "other.dll")));

        var cancelled = SignedPackage.Build(root, key, Payload);
        await Send(dispatcher, CompatibilityOperation.BeginSignedUpdate, MachineUpdatePayloadCodec.EncodeBegin(cancelled.Begin));
        var bo = new CompatibilityCaller(5151, 1, "S-1-5-21-1-2-3-1002");
        // Only the user who began a transaction may cancel it; the other user is refused.
        Assert.Equal(CompatibilityOperation.Error, (await Send(dispatcher, CompatibilityOperation.CancelSignedUpdate, MachineUpdatePayloadCodec.EncodeIdentity(cancelled.Begin.TransactionId), bo)).Operation);
        Assert.Equal(CompatibilityOperation.Acknowledged, (await Send(dispatcher, CompatibilityOperation.CancelSignedUpdate, MachineUpdatePayloadCodec.EncodeIdentity(cancelled.Begin.TransactionId))).Operation);
        // After the accepted upload, three refused ones and a cancel, only one staging directory
        // is expected, so refused and cancelled transactions leave none behind.
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "staging")));

        // A transaction disposed while its package is verified reports failure and schedules no commit.
        var scheduler = new SchedulerFake();
        // Declared first so the verifier lambda can capture the transaction and dispose it in the
        // middle of CommitAsync.
        MachineUpdateTransaction? updates = null;
        updates = new MachineUpdateTransaction(new MachineUpdateStagingStore(Path.Combine(root, "disposed")),
            new VerifierFake(() => updates!.Dispose()), () => new MachineVersion(1, 1, 0, 0), commitScheduler: scheduler);
        var package = SignedPackage.Build(root, key, Payload);
        Assert.True(updates.Begin(Caller, package.Begin));
        // The whole package is appended in one chunk at offset 0.
        Assert.True(updates.Append(Caller, new MachineUpdateAppend(package.Begin.TransactionId, 0, File.ReadAllBytes(package.Path))));
        Assert.False(await updates.CommitAsync(Caller, package.Begin.TransactionId, CancellationToken.None));
        Assert.False(scheduler.HasPendingCommit);
    }

    [Fact]
    public async Task SessionChangesSuspendEndOrKeepTheAgent()
    {
        // Decide takes the change kind and two user SIDs; on Lock, trigger acceptance stops while
        // the agent is neither ended nor reused.
        var lockDecision = CompatibilitySessionChangeCoordinator.Decide(CompatibilitySessionChangeKind.Lock, Ada, Ada);
        Assert.Equal((true, false, false), (lockDecision.StopTriggerAcceptance, lockDecision.TerminateAgent, lockDecision.ReuseAgent));
        // A logoff with no user left recovers medium ownership.
        Assert.True(CompatibilitySessionChangeCoordinator.Decide(CompatibilitySessionChangeKind.Logoff, Ada, null).RecoverMediumOwnership);
        Assert.True(CompatibilitySessionChangeCoordinator.Decide(CompatibilitySessionChangeKind.RemoteConnect, Ada, Ada).ReuseAgent);
        // A console connect by a different user ends the agent.
        Assert.True(CompatibilitySessionChangeCoordinator.Decide(CompatibilitySessionChangeKind.ConsoleConnect, Ada, "S-1-5-21-9").TerminateAgent);

        var lifecycle = Lifecycle();
        // A null result from StartAsync means the start succeeded.
        Assert.Null(await lifecycle.StartAsync(Caller, CancellationToken.None));
        lifecycle.Suspend(1, releaseMediumOwnership: false);
        lifecycle.Resume(1);
        Assert.Equal(AdministratorCompatibilityState.On, lifecycle.GetStatus(Caller).State);
        sessionUser = "S-1-5-21-1-2-3-1002";
        // Resuming after the session's user changed ends the agent, so the status drops to Off.
        lifecycle.Resume(1);
        Assert.Equal(AdministratorCompatibilityState.Off, lifecycle.GetStatus(Caller).State);
        Assert.Null(await lifecycle.StartAsync(Caller, CancellationToken.None));
        lifecycle.Suspend(1, releaseMediumOwnership: true);
        // Suspending with medium ownership released leaves no descriptor for the caller.
        Assert.Null(lifecycle.GetDescriptor(Caller));
    }

    [Fact]
    public async Task StartAfterTheAgentCrashedLaunchesANewAgent()
    {
        var lifecycle = Lifecycle();
        Assert.Null(await lifecycle.StartAsync(Caller, CancellationToken.None));
        // With the agent reported as not running, Start launches again instead of reusing it.
        agentRunning = false;
        Assert.Null(await lifecycle.StartAsync(Caller, CancellationToken.None));
        Assert.Equal(2, launches.Count);
        agentRunning = true;
        // The descriptor must carry the second launch's nonce, not the crashed agent's.
        Assert.Equal(launches[1], lifecycle.GetDescriptor(Caller)!.EndpointNonce.ToString("N"));
    }

    /// <summary>
    /// Runs the callback and succeeds without checking anything, so any commit failure comes from
    /// what the callback does.
    /// </summary>
    private sealed class VerifierFake(Action duringVerification) : IMachineUpdatePackageVerifier
    {
        public Task VerifyAndExtractAsync(string packagePath, string extractionRoot, MachineUpdateBegin begin,
            MachineVersion currentVersion, CancellationToken cancellationToken)
        {
            duringVerification();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Records only whether Schedule was called, letting the test check that no commit was
    /// scheduled.
    /// </summary>
    private sealed class SchedulerFake : IMachineUpdateCommitScheduler
    {
        public bool HasPendingCommit { get; private set; }

        public void Schedule(MachineUpdateBegin begin, MachineUpdateStagingLocation location) => HasPendingCommit = true;
    }
}
