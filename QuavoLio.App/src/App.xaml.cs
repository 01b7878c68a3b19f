/*
 * Acts as the WinUI application object that decides at launch whether to run a diagnostic probe, a
 * minimal Safe Mode composition or the full shell, then builds that object graph in place. The
 * bootstrap constructor wires process-wide services first: the event source, the single-instance
 * service, the installer shutdown channel and the crash hooks. OnLaunched checks the probe flags
 * before anything else and exits when no bootstrap state exists. Both composition paths end the
 * same way: show the window, act on any pending installer shutdown, start single-instance
 * listening, then mark the launch ready. Installer shutdown requests are marshalled to the UI
 * dispatcher and guarded by two flags so that shutdown starts once.
 */
using QuavoLio.App.Accessibility;
using QuavoLio.App.AppExclusions;
using QuavoLio.App.Analytics;
using QuavoLio.App.Auth;
using QuavoLio.App.Diagnostics;
using QuavoLio.App.InputTranslate;
using QuavoLio.App.Learning;
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Localization;
using QuavoLio.App.Membership;
using QuavoLio.App.Onboarding;
using QuavoLio.App.Overlay;
using QuavoLio.App.Platform;
using QuavoLio.App.Recovery;
using QuavoLio.App.SafeMode;
using QuavoLio.App.Settings;
using QuavoLio.App.Shell;
using QuavoLio.App.Updates;
using QuavoLio.Compatibility.Protocol;
using QuavoLio.Core.Analytics;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Capture;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.InputTranslate;
using QuavoLio.Core.Learning;
using QuavoLio.Core.Lifecycle;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Recovery;
using QuavoLio.Core.SelectTranslate;
using QuavoLio.Core.Settings;
using QuavoLio.Presentation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Globalization;
using Windows.Graphics;
using StartupMode = QuavoLio.Core.Lifecycle.StartupMode;
using DiagnosticStartupMode = QuavoLio.Core.Diagnostics.StartupMode;

namespace QuavoLio.App;

public partial class App : Application
{
    /// <summary>
    /// Win32 GetSystemMetrics imported from user32; it returns the metric for the given index, or 0
    /// when the call fails.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    /// <summary>
    /// Captured in the constructor from the thread that creates the App. Installer shutdown,
    /// close-to-tray actions, update callbacks and learning navigation are all marshalled through
    /// it.
    /// </summary>
    private readonly DispatcherQueue uiDispatcher;
    /// <summary>
    /// Set only by the bootstrap constructor. When it is null, OnLaunched still runs any probe flag
    /// but otherwise exits.
    /// </summary>
    private readonly StartupBootstrap? startupBootstrap;
    /// <summary>
    /// Comes from the bootstrap. Startup phases are reported to it, and the Safe Mode shutdown
    /// callback disposes it and sets it to null so that later null-conditional calls do nothing.
    /// </summary>
    private IWindowsCrashDumpService? crashDumpService;
    private AuthView authView = null!;
    private AccessibilityCoordinator accessibility = null!;
    private LookupAccessibleResultSource accessibleResultSource = null!;
    private readonly LookupCompletionGate lookupCompletionGate = new();
    private AuthSession observedSession = new(false, null);
    private CloseToTrayEducation closeToTrayEducation = null!;
    private AppNotificationCloseToTrayChannel closeToTrayNotification = null!;
    private ClientDiagnosticsUploader diagnosticsUploader = null!;
    private WindowsAnalyticsService analyticsService = null!;
    private NewUserJourneyTracker journey = null!;
    private bool registrationJustAccepted;
    /// <summary>
    /// Becomes true when the startup recovery decision requires auth or a stored re-login intent is
    /// consumed. It selects the login form instead of the registration form.
    /// </summary>
    private bool authShownRecorded;
    /// <summary>
    /// Volatile so that reads through the delegate given to ParagraphTranslationApiClient see the
    /// write made after an authenticated replay, whichever thread makes the call.
    /// </summary>
    private volatile bool productCompositionReady;
    /// <summary>
    /// Snapshot of the session taken when the shell composition starts, before any replay changes
    /// it.
    /// </summary>
    private AuthSession compositionSession;
    private LookupOverlayViewModel? lookupOverlayModel;
    private ProductSurface? currentSurface;
    private ShellDestination? pendingTrayDestination;
    private QuavoLio.App.Home.HomeView? homeView;
    private QuavoLio.App.Home.HomeViewModel homeViewModel = null!;
    private LearningStore learningStore = null!;
    private LearningPronunciationSession learningPronunciationSession = null!;
    private ParagraphTranslationApiClient? paragraphTranslationClient;
    private NetworkRecoveryCoordinator networkRecoveryCoordinator = null!;
    private bool sessionRecoveryPending;
    private ProductNetworkHealth productNetworkHealth = null!;
    private MembershipStatusStore membershipStatusStore = null!;
    private VocabularyView vocabularyView = null!;
    private ReviewView reviewView = null!;
    private ReviewReminderController reviewReminder = null!;
    private DispatcherQueueTimer? reviewReminderTimer;
    private RegionSelectionController regionSelectionController = null!;
    private ParagraphTranslationCoordinator paragraphTranslationCoordinator = null!;
    private SelectTranslateApiClient? selectTranslateClient;
    private SelectTranslateCoordinator? selectTranslateCoordinator;
    private GlobalHotkeyListener? selectHotkeyListener;
    private readonly PlaybackSessionTracker playbackTracker = new();
    private WindowsShortcutAdmission shortcutAdmission = null!;
    private CancellationTokenSource? shortcutRegionSelectionCancellation;
    private CancellationTokenSource? activeRegionSelectionCapture;
    private CancellationTokenSource? areaTranslationCaptureCancellation;
    private IAppDiagnosticLog? diagnosticLog;
    private HttpClient? httpClient;
    private HttpClient? learningHttpClient;
    private NetworkTransport? networkTransport;
    private QuavoLio.Core.Networking.Routing.AutomaticNetworkRouter? networkRouter;
    private NetworkRoutingEnvironmentMonitor? routingEnvironment;
    private GlobalHotkeyListener? inputHotkeyListener;
    private InputTranslateModel? inputTranslateModel;
    private InputTranslateCoordinator? inputTranslateCoordinator;
    private InputTranslatePanelController inputTranslatePanel = null!;
    /// <summary>
    /// Consulted by both tray fallback press conditions; a fallback selection is allowed only when
    /// this gate permits it.
    /// </summary>
    private readonly InputPresentationGate inputPresentationGate = new();
    private OnboardingTutorialModel onboardingTutorial = null!;
    private OnboardingTutorialView? onboardingView;
    private OnboardingProModel? onboardingPro;
    private OnboardingProView? onboardingProView;
    private DeviceFirstSetup? deviceFirstSetup;
    /// <summary>
    /// Created by the bootstrap constructor. CompleteInstallerShutdown sets it to null before it
    /// signals, so signal and dispose run at most once.
    /// </summary>
    private InstallerShutdownChannel? installerShutdown;
    /// <summary>
    /// Set on the UI thread once the installer asks for shutdown. The request stays pending until a
    /// composition path can act on it.
    /// </summary>
    private bool installerShutdownRequested;
    /// <summary>
    /// Keeps TryStartInstallerShutdown from starting a second shutdown when it is called again
    /// after a request.
    /// </summary>
    private bool installerShutdownStarted;
    private ClientHealthReducer healthReducer = null!;
    private WindowsLifecycleMonitor? lifecycleMonitor;
    private LookupAvailabilityCoordinator availabilityCoordinator = null!;
    private LookupShortcutRecordingGate shortcutRecordingGate = null!;
    private LookupCoordinator lookupCoordinator = null!;
    private RecoveryCoordinator recoveryCoordinator = null!;
    /// <summary>
    /// Taken from the bootstrap. StartShellAsync creates a fresh instance only if none was
    /// supplied.
    /// </summary>
    private SingleInstanceService? singleInstance;
    /// <summary>
    /// Holds the running probe task so the probe is referenced by the App rather than dropped.
    /// </summary>
    private Task? probeTask;
    private MainWindow mainWindow = null!;
    private bool aboutDialogOpen;
    private SessionCoordinator sessions = null!;
    private SettingsView settingsView = null!;
    private TrayIconService tray = null!;
    private TrayMenuWindow? trayMenuWindow;
    private TrayStartupSynchronizer trayStartupSynchronizer = null!;
    private ShellViewModel shell = null!;
    private SettingsHealthCoordinator settingsHealth = null!;
    private SettingsViewModel? settingsViewModel;
    /// <summary>
    /// Non-null only after the Safe Mode composition. TryStartInstallerShutdown uses its presence
    /// to choose the Safe Mode exit over the shell's queued-update quit.
    /// </summary>
    private SafeModeShutdown? safeModeShutdown;
    private StartupService startup = null!;
    private UpdateCoordinator? updateCoordinator;
    private UpdateViewModel updateViewModel = null!;

    /// <summary>
    /// Maps the stored preference onto a WinUI theme. System and any unrecognised value give
    /// ElementTheme.Default, which follows the inherited app theme; for example, Dark gives
    /// ElementTheme.Dark.
    /// </summary>
    private static ElementTheme ResolveElementTheme(AppThemePreference preference) => preference switch
    {
        AppThemePreference.System => ElementTheme.Default,
        AppThemePreference.Light => ElementTheme.Light,
        AppThemePreference.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default
    };

    public App()
    {
        // GetForCurrentThread returns null on a thread without a dispatcher queue. Construction
        // fails early here because every later marshalling step depends on this queue.
        uiDispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("The WinUI dispatcher queue is unavailable.");
        InitializeComponent();
    }

    /// <summary>
    /// Always builds the local sink for event source, JSONL log and optional export evidence. When
    /// an uploader is given, it pairs that local sink with an upload adapter; without one, the
    /// result has the same local-only shape as Safe Mode, apart from export evidence.
    /// </summary>
    internal static IDiagnosticSink CreateNormalDiagnosticSink(
        IDiagnosticSink eventSource,
        IAppDiagnosticLog jsonl,
        IUploadDiagnosticSink? uploader = null,
        IDiagnosticSink? exportEvidence = null)
    {
        var local = new LocalDiagnosticSink(eventSource, jsonl, exportEvidence);
        return uploader is null
            ? local
            : new NormalDiagnosticSink(local, new UploadDiagnosticAdapter(uploader));
    }

    /// <summary>
    /// Local-only sink with no upload path and no export evidence. StartShellAsync also uses it at
    /// first, before the uploader exists.
    /// </summary>
    internal static IDiagnosticSink CreateSafeModeDiagnosticSink(
        IDiagnosticSink eventSource,
        IAppDiagnosticLog jsonl)
    {
        return new LocalDiagnosticSink(eventSource, jsonl, exportEvidence: null);
    }

    /// <summary>
    /// Chains to the parameterless constructor so the dispatcher is captured first. The event
    /// source is then configured with the launch id and a new Guid for this process.
    /// </summary>
    internal App(StartupBootstrap bootstrap)
        : this()
    {
        startupBootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        QuavoLioEventSource.ConfigureProcessSource(
            startupBootstrap.LaunchRecord.LaunchId,
            Guid.NewGuid());
        singleInstance = startupBootstrap.SingleInstance;
        installerShutdown = new InstallerShutdownChannel(OnInstallerShutdownRequested);
        crashDumpService = startupBootstrap.CrashDumpService;
        // Installed in the constructor, before OnLaunched runs, so the whole launch sequence runs
        // under the managed fatal hooks.
        crashDumpService.InstallManagedFatalHooks(this);
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Both overlay flags lead to the same probe. The boolean passed on is true only when the
        // plain flag is present, so a launch with only the no-activate flag runs the no-activate
        // variant. Each match is a case-insensitive comparison against a whole argument.
        var lookupOverlayProbe = Environment.GetCommandLineArgs().Any(argument =>
            argument.Equals("--lookup-overlay-probe", StringComparison.OrdinalIgnoreCase));
        var lookupOverlayNoActivateProbe = Environment.GetCommandLineArgs().Any(argument =>
            argument.Equals("--lookup-overlay-noactivate-probe", StringComparison.OrdinalIgnoreCase));
        if (lookupOverlayProbe || lookupOverlayNoActivateProbe)
        {
            probeTask = RunLookupOverlayProbeWithDiagnosticsAsync(lookupOverlayProbe);
            return;
        }
        if (Environment.GetCommandLineArgs().Any(argument =>
                argument.Equals("--accessible-window-probe", StringComparison.OrdinalIgnoreCase)))
        {
            // This probe and the region selection probe are queued on the dispatcher instead of
            // running inline, so they start after OnLaunched returns. A missing queue or a failed
            // enqueue throws.
            var queue = DispatcherQueue.GetForCurrentThread();
            if (queue is null || !queue.TryEnqueue(() => { probeTask = RunAccessibleWindowProbeAsync(); }))
                throw new InvalidOperationException("Unable to schedule the accessible window probe.");
            return;
        }
        if (Environment.GetCommandLineArgs().Any(argument =>
                argument.Equals("--region-selection-window-probe", StringComparison.OrdinalIgnoreCase)))
        {
            // The result path is read from the arguments before enqueueing, so the queued lambda
            // only captures a string.
            var resultPath = ReadProbeResultPath(Environment.GetCommandLineArgs());
            var queue = DispatcherQueue.GetForCurrentThread();
            if (queue is null || !queue.TryEnqueue(() => { probeTask = RunRegionSelectionWindowProbeAsync(resultPath); }))
                throw new InvalidOperationException("Unable to schedule the region selection window probe.");
            return;
        }
        if (Environment.GetCommandLineArgs().Any(argument =>
                argument.Equals("--region-capture-probe", StringComparison.OrdinalIgnoreCase)))
        {
            // Unlike the two queued probes, the region capture probe is awaited inline inside
            // OnLaunched.
            await RunRegionCaptureProbeAsync(ReadProbeResultPath(Environment.GetCommandLineArgs()));
            return;
        }
        // Without bootstrap state there is nothing to compose, so the app exits. This is checked
        // only after every probe flag has had its chance.
        if (startupBootstrap is null)
        {
            Exit();
            return;
        }
        var activeSingleInstance = singleInstance ?? throw new InvalidOperationException(
            "The primary single-instance service is unavailable.");
        // Subscribed before composition. StartShellAsync unsubscribes and then resubscribes, so
        // there is one handler either way; listening only begins after composition finishes.
        activeSingleInstance.ExplicitLaunchRequested += OnExplicitLaunchRequested;
        var background = Environment.GetCommandLineArgs().Any(argument =>
            argument.Equals("--background", StringComparison.OrdinalIgnoreCase));
        // The plan uses both the bootstrap mode and the --background flag. The shell itself is
        // passed true only when the mode is VersionUpdateBackground, so the flag alone does not
        // make the shell start in the background.
        var startupPlan = SafeModeCompositionPlan.Select(startupBootstrap.Mode, background);
        if (startupPlan.IsSafeMode)
            await StartSafeModeAsync(startupPlan);
        else
            await StartShellAsync(startupBootstrap.Mode == StartupMode.VersionUpdateBackground);
    }

    /// <summary>
    /// Every Safe Mode component is created or registered through the factory under a name, and
    /// Complete runs only after the view exists. Crash packages are assembled before the exporter
    /// and view model read summaries. The view model is initialised before the view is built and
    /// shown.
    /// </summary>
    private async Task StartSafeModeAsync(SafeModeCompositionPlan plan)
    {
        var bootstrap = startupBootstrap
            ?? throw new InvalidOperationException("Safe Mode requires startup bootstrap state.");
        var factory = new SafeModeCompositionFactory(plan);
        var clientVersion = Program.ResolveClientVersion();
        // The crash phase moves to Shell before any window is created, so a crash while building
        // the window is attributed to this phase.
        crashDumpService?.UpdateStartupPhase(CrashStartupPhase.Shell);
        mainWindow = factory.Create("MainWindow", () => new MainWindow());
        // Use registers an instance that already exists instead of constructing one; the return
        // value is not needed here.
        _ = factory.Use<IApplicationLifetime>("ApplicationLifetime", mainWindow);
        var localDiagnosticLog = factory.Create(
            "JsonlDiagnosticLog",
            () => new JsonlDiagnosticLog());
        diagnosticLog = localDiagnosticLog;
        var eventSource = factory.Use(
            "QuavoLioEventSource",
            QuavoLioEventSource.Log);
        // Safe Mode never uploads diagnostics, so only the local sink receives startup milestones
        // and the final startup diagnostic.
        var diagnosticSink = CreateSafeModeDiagnosticSink(eventSource, localDiagnosticLog);
        AttachStartupMilestones(bootstrap.Store, diagnosticSink, eventSource);
        _ = factory.Use<IStartupHealthStore>("StartupHealthStore", bootstrap.Store);
        var settingsStore = factory.Create(
            "JsonSettingsStore",
            () => new JsonSettingsStore());
        var settingsFlush = factory.Create(
            "SafeModeSettingsFlush",
            () => new SafeModeSettingsFlush(settingsStore));
        var consentRuntime = factory.Create(
            "SafeModeDiagnosticsConsentRuntime",
            () => new SafeModeDiagnosticsConsentRuntime());
        var diagnosticsConsent = factory.Create(
            "DiagnosticsConsentStore",
            () => new DiagnosticsConsentStore(settingsStore, consentRuntime));
        startup = factory.Create(
            "StartupService",
            () => new StartupService());
        var settingsRecovery = factory.Create(
            "SettingsRecoveryService",
            () => new SettingsRecoveryService(settingsStore, diagnosticsConsent, startup));
        var crashPackageStore = factory.Create(
            "CrashPackageStore",
            () => new CrashPackageStore(
                WindowsCrashDumpService.DefaultCrashRoot,
                async cancellationToken =>
                {
                    // Waits at most two seconds for buffered log entries to reach disk before the
                    // export sources are listed, so recent entries are included when the flush
                    // completes in time.
                    await localDiagnosticLog.FlushAsync(TimeSpan.FromSeconds(2), cancellationToken);
                    return localDiagnosticLog.GetExplicitExportSources();
                },
                changeAcl: new WindowsCrashArtifactAcl(),
                clientVersion: clientVersion,
                clientMode: CrashAppMode.Normal));
        // Pending packages are assembled before anything reads crash summaries. Any failure is
        // swallowed inside the helper, so Safe Mode still starts.
        await AssembleCrashPackagesAsync(crashPackageStore);
        var diagnosticExporter = factory.Create(
            "DiagnosticExporter",
            () => new DiagnosticExporter(
                async cancellationToken =>
                {
                    await localDiagnosticLog.FlushAsync(TimeSpan.FromSeconds(2), cancellationToken);
                    return localDiagnosticLog.GetExplicitExportSources();
                },
                CreateDiagnosticExportMetadata(clientVersion, true),
                async cancellationToken =>
                {
                    // Safe Mode builds no health reducer, so the export reports a fixed Healthy
                    // state with no action, no subsystems and an empty recovery history, alongside
                    // the real display and crash summaries.
                    var display = DiagnosticDisplaySnapshot.Capture();
                    var health = new DiagnosticHealthSnapshot(
                        ClientHealthKind.Healthy,
                        ClientHealthAction.None,
                        Array.Empty<DiagnosticHealthSubsystemSnapshot>());
                    IReadOnlyList<RecoveryDiagnostic> recoveryHistory = Array.Empty<RecoveryDiagnostic>();
                    var summaries = await crashPackageStore.ReadSanitizedSummariesAsync(cancellationToken);
                    return new DiagnosticExportSnapshot(display, health, recoveryHistory, summaries);
                }));
        var primarySingleInstance = factory.Use(
            "SingleInstanceService",
            singleInstance ?? throw new InvalidOperationException(
                "The primary single-instance service is unavailable."));
        // The final callback closes startup health, then disposes the crash dump service and sets
        // it to null so no further phase updates reach it.
        safeModeShutdown = factory.Create(
            "SafeModeShutdown",
            () => new SafeModeShutdown(
                settingsFlush.FlushAsync,
                localDiagnosticLog,
                _ =>
                {
                    CloseStartupHealth();
                    crashDumpService?.Dispose();
                    crashDumpService = null;
                    return ValueTask.CompletedTask;
                }));
        var processLauncher = factory.Create(
            "SafeModeProcessLauncher",
            () => new SafeModeProcessLauncher());
        // The relauncher needs a one-shot lease. A startup store that cannot issue one stops Safe
        // Mode here instead of failing during relaunch.
        var leaseStore = bootstrap.Store as IStartupOneShotLeaseStore
            ?? throw new InvalidOperationException(
                "The startup health store cannot create a one-shot lease.");
        var relauncher = factory.Create(
            "SafeModeRelauncher",
            () => new SafeModeRelauncher(
                leaseStore,
                bootstrap.LaunchRecord.LaunchId,
                clientVersion,
                safeModeShutdown,
                primarySingleInstance,
                processLauncher,
                mainWindow,
                Environment.ProcessPath
                    ?? throw new InvalidOperationException("The process path is unavailable.")));
        var viewModel = factory.Create(
            "SafeModeViewModel",
            () => new SafeModeViewModel(
                diagnosticsConsent,
                diagnosticExporter,
                crashPackageStore,
                settingsRecovery,
                relauncher));
        // Loads consent, crash and recovery state before the view binds to it; no cancellation is
        // offered.
        await viewModel.InitializeAsync(CancellationToken.None);
        var view = factory.Create(
            "SafeModeView",
            () => new SafeModeView(mainWindow) { ViewModel = viewModel });
        factory.Complete();
        // The close handler is set after the Safe Mode view is in place, so closing the window
        // runs the Safe Mode shutdown instead of hiding it.
        mainWindow.ShowSafeMode(view);
        mainWindow.CloseRequested = OnSafeModeCloseRequestedAsync;
        mainWindow.Show();
        // Runs after the window is shown, so an installer request that arrived during composition
        // is acted on now, while safeModeShutdown is set.
        TryStartInstallerShutdown();
        primarySingleInstance.StartListening();
        crashDumpService?.UpdateStartupPhase(CrashStartupPhase.Ready);
        // The launch is marked ready only after listening has started and the crash phase is
        // Ready.
        bootstrap.Store.MarkReady(bootstrap.LaunchRecord.LaunchId);
        diagnosticSink.Write(CreateStartupDiagnostic());
    }

    /// <summary>
    /// Builds the full shell in order: diagnostics, settings recovery, crash preparation, settings,
    /// session, windows, network, update, learning, tray, analytics, recovery, and finally auth
    /// replay. Several lambdas read fields that are assigned later in this method (healthReducer,
    /// regionSelectionController). They are safe only because those lambdas run after composition.
    /// </summary>
    private async Task StartShellAsync(bool background)
    {
        var bootstrap = startupBootstrap
            ?? throw new InvalidOperationException("UI-only Preview requires startup bootstrap state.");
        var localDiagnosticLog = new JsonlDiagnosticLog();
        diagnosticLog = localDiagnosticLog;
        var eventSource = QuavoLioEventSource.Log;
        // The uploader does not exist yet, so the local-only sink is used for the first
        // milestones. A normal sink with upload is attached later in this method.
        var diagnosticSink = CreateSafeModeDiagnosticSink(eventSource, localDiagnosticLog);
        AttachStartupMilestones(bootstrap.Store, diagnosticSink, eventSource);
        var settingsStore = new JsonSettingsStore();
        var settingsRecovery = new SettingsRecoveryService(
            settingsStore,
            new DiagnosticsConsentStore(settingsStore, new SafeModeDiagnosticsConsentRuntime()));
        // Recovery is read before settings load; its decision later picks the login or
        // registration form and drives the startup notification.
        var recovery = await settingsRecovery.ReadStartupRecoveryAsync(CancellationToken.None);
        CrashPreparation crashPreparation;
        try
        {
            crashPreparation = await new CrashPreparationService().PrepareNormalStartupAsync();
        }
        catch (Exception exception)
        {
            // On failure, a preparation with no records and one InvalidCrashRoot reason replaces
            // the result. The diagnostic carries only the exception's type name, not its message,
            // and a failed write is ignored.
            crashPreparation = new CrashPreparation([], [
                new CrashDiagnosticReason(
                    "InvalidCrashRoot",
                    "A crash evidence record could not be accepted.")
            ]);
            _ = diagnosticSink.TryWrite(
                new InvalidCrashRootDiagnostic(
                    DateTimeOffset.UtcNow,
                    DiagnosticSeverity.Error,
                    eventSource.LaunchId,
                    eventSource.SessionId,
                    exception.GetType().Name),
                out _);
        }
        // The flag passed on is true only when the bootstrap mode is Normal.
        NotifyStartupSettingsRecovery(recovery, startupBootstrap?.Mode == StartupMode.Normal);
        var settings = await settingsStore.LoadAsync();
        var settingsWriter = new SettingsWriter(settingsStore, SettingsDataCategory.Settings);
        sessions = new SessionCoordinator(new AuthSessionSnapshotStore());
        compositionSession = sessions.Session;
        // The gate is bound to the signature saved in settings, so a restart requirement persists
        // across launches.
        var restartRequired = new RestartRequiredGate();
        restartRequired.BindStartup(settings.RestartRequiredSignature);
        var authWindow = new AuthWindow();
        authView = authWindow;
        var captureSource = new PointerFirstWpfScreenCaptureSource();
        // The overlay ignores owner-foreground triggers while the auth window is visible.
        var overlayWindow = new LookupOverlayWindow(
            screenBoundsProvider: captureSource,
            ignoreWhenOwnerForeground: () => authWindow.IsVisible)
        {
            Theme = ResolveElementTheme(settings.AppThemePreference)
        };
        lookupOverlayModel = overlayWindow.Model;
        accessibility = new AccessibilityCoordinator(overlayWindow);
        accessibleResultSource = new LookupAccessibleResultSource(overlayWindow);
        // The callback changes the shared settings object and then queues that whole object. Other
        // callbacks change the same instance, so each write carries every change made so far.
        closeToTrayEducation = new CloseToTrayEducation(
            settingsStore,
            settingsWriter,
            settings.CloseToTrayEducationShown,
            shown =>
            {
                settings.CloseToTrayEducationShown = shown;
                settingsWriter.Queue(settings);
                return settingsWriter.FlushAsync();
            });
        closeToTrayNotification = new AppNotificationCloseToTrayChannel();
        mainWindow = new MainWindow();
        mainWindow.ExitRequested = OnMainWindowExitRequested;
        mainWindow.CloseRequested = OnMainWindowCloseRequestedAsync;
        httpClient = CreateHttpClient(out networkTransport);
        var clientVersion = Program.ResolveClientVersion();
        diagnosticLog = localDiagnosticLog;
        var crashPackageStore = new CrashPackageStore(
            WindowsCrashDumpService.DefaultCrashRoot,
            async cancellationToken =>
            {
                await localDiagnosticLog.FlushAsync(TimeSpan.FromSeconds(2), cancellationToken);
                return localDiagnosticLog.GetExplicitExportSources();
            },
            changeAcl: new WindowsCrashArtifactAcl(),
            clientVersion: clientVersion,
            clientMode: CrashAppMode.Normal);
        // healthReducer is read when an export runs, not here. It is assigned a few steps later,
        // so an export needs composition to have passed that point.
        var diagnosticExporter = new DiagnosticExporter(
            async cancellationToken =>
            {
                await localDiagnosticLog.FlushAsync(TimeSpan.FromSeconds(2), cancellationToken);
                return localDiagnosticLog.GetExplicitExportSources();
            },
            CreateDiagnosticExportMetadata(clientVersion),
            async cancellationToken =>
            {
                var timeZone = TimeZoneInfo.Local;
                var offset = timeZone.GetUtcOffset(DateTimeOffset.UtcNow);
                var ambiguous = timeZone.IsAmbiguousTime(DateTime.Now);
                var display = new DiagnosticDisplayConfiguration(
                    DiagnosticDisplaySnapshot.Capture(),
                    offset,
                    timeZone.IsDaylightSavingTime(DateTimeOffset.Now),
                    ambiguous);
                var health = healthReducer.Current;
                // Every CoreFeature value is reported. A subsystem flagged as preview is reported
                // with kind Preview whatever its own Kind, and the overall health follows the same
                // rule.
                var subsystems = Enum.GetValues<CoreFeature>()
                    .Select(feature => new
                    {
                        Feature = feature,
                        State = healthReducer.GetSubsystem(feature)
                    })
                    .Select(item => new DiagnosticHealthSubsystemSnapshot(
                        item.Feature,
                        item.State.IsPreview ? ClientHealthKind.Preview : item.State.Kind,
                        item.State.Reason,
                        item.State.IsPreview,
                        item.State.IsReleased))
                    .ToArray();
                var healthSnapshot = new DiagnosticHealthSnapshot(
                    health.IsPreview ? ClientHealthKind.Preview : health.Kind,
                    health.DesiredAction,
                    subsystems);
                var recoveryHistory = health.Diagnostics;
                var summaries = await crashPackageStore.ReadSanitizedSummariesAsync(cancellationToken);
                return new DiagnosticExportSnapshot(
                    display,
                    healthSnapshot,
                    recoveryHistory,
                    summaries);
            });
        // The consent runtime treats diagnostics as enabled unless the settings view model says
        // false; while the view model is still null, null != false gives true. Without a signed-in
        // user, the upload credential falls back to the event source's product user id.
        diagnosticsUploader = new ClientDiagnosticsUploader(
            localDiagnosticLog,
            new DiagnosticsDraftStore(),
            settingsStore,
            new DiagnosticsConsentStore(
                settingsStore,
                new WindowsDiagnosticsConsentRuntime(
                    () => settingsViewModel?.DiagnosticsEnabled != false)),
            new DiagnosticsSettingsFlush(mainWindow),
            new ProductUploadCredentialProvider(() =>
                sessions.Session.User?.UserId ?? QuavoLioEventSource.Log.ProductUserId),
            new DiagnosticsUploadTransport(httpClient, RouteCore),
            new AnalyticsGateState(),
            diagnosticExporter,
            VersionApi);
        lifecycleMonitor = new WindowsLifecycleMonitor(mainWindow.DispatcherQueue);
        healthReducer = new ClientHealthReducer();
        singleInstance ??= new SingleInstanceService();
        // OnLaunched has already subscribed the primary instance's service; subscribing once more
        // would handle each forwarded launch twice.
        singleInstance.ExplicitLaunchRequested -= OnExplicitLaunchRequested;
        singleInstance.ExplicitLaunchRequested += OnExplicitLaunchRequested;
        // The shell starts disconnected. It marks the session as unconfirmed when the bootstrap
        // reports a recovered session.
        shell = new ShellViewModel(
            connected: false,
            sessionNotConfirmedByLocalState: startupBootstrap?.WasSessionRecovered ?? false);
        sessions.Changed += OnSessionChanged;
        settingsHealth = new SettingsHealthCoordinator(settingsStore);
        settingsViewModel = new SettingsViewModel(
            settingsWriter,
            settings.OutputLanguage,
            settings.PrimaryHotkey,
            settings.OpenTaskbarHotkey,
            settings.AreaTranslateHotkey,
            settings.HideOverlayHotkey,
            CaptureDisplayNames(),
            settings.ActiveDisplayName,
            settings.TranslationMode,
            settings.UseOpenAiCompatibleModel,
            settings.AutoCopy,
            settings.Looping,
            settings.LoopIntervalSeconds,
            settings.PlayToVirtualAudioDevice,
            settings.FocusedAppExclusions,
            teardownTimeout: TimeSpan.FromSeconds(2));
        // The area-translation check reads regionSelectionController when called; that field is
        // assigned later in composition.
        shortcutRecordingGate = new LookupShortcutRecordingGate(
            settingsViewModel,
            isAreaTranslationActive: () => regionSelectionController.IsActive);
        // A settings health or view model load failure is only traced, and startup continues with
        // the view model as it was constructed.
        try
        {
            await settingsHealth.LoadAsync(CancellationToken.None);
            await settingsViewModel.InitializeAsync();
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine($"Settings initialization failed: {exception}");
        }
        versionsChecker = new VersionChecker(VersionApi);
        startup = new StartupService();
        trayStartupSynchronizer = new TrayStartupSynchronizer(settings, settingsWriter, _ => startup);
        updateCoordinator = new UpdateCoordinator(
            versionsChecker,
            new ManualUpdateInstaller());
        updateCoordinator.SetInstalledVersion(clientVersion);
        // Update callbacks are queued onto the UI dispatcher; whether the enqueue succeeded is not
        // checked.
        updateViewModel = new UpdateViewModel(
            updateCoordinator,
            o => uiDispatcher.TryEnqueue(() => o()));
        shell.OutputLanguage = settings.OutputLanguage;
        shell.PrimaryHotkey = settings.PrimaryHotkey;
        shell.AreaTranslateHotkey = settings.AreaTranslateHotkey;
        shell.TranslationMode = settings.TranslationMode;
        learningStore = new LearningStore();
        // The readiness delegate allows requests only after productCompositionReady is set by an
        // authenticated replay and the main window exists.
        paragraphTranslationClient = new ParagraphTranslationApiClient(
            OriginProbe,
            () => sessions.Session.AccessToken,
            () => productCompositionReady && mainWindow is not null);
        learningPronunciationSession = new LearningPronunciationSession(
            new FailClosedLearningPronunciationEngine());
        learningHttpClient = CreateLearningHttpClient();
        productNetworkHealth = new ProductNetworkHealth(
            FormatEndpoint(ApiBase),
            VerifyLearningReachabilityAsync);
        membershipStatusStore = new MembershipStatusStore();
        // The learning clients share one HTTP client, the network health object and a token
        // delegate. The token is read on each call, so a renewed session token is used without
        // rebuilding them.
        vocabularyView = new VocabularyView(
            new VocabularyApiClient(
                ApiBase,
                () => sessions.Session.AccessToken,
                learningHttpClient,
                productNetworkHealth,
                ex =>
                    diagnosticsUploader.RecordProductEvent(
                        DiagnosticProductCategory.VocabularyLookup,
                        ex),
                WindowsPronunciationAudioOutput.Silence,
                store: learningStore,
                verifiedMembershipMinute: () =>
                    membershipStatusStore.CurrentVerifiedMinuteStart(),
                pronunciationSession: learningPronunciationSession,
                pronunciationClient: new HttpLearningPronunciationClient(
                    ApiBase,
                    () => sessions.Session.AccessToken,
                    learningHttpClient),
                games: new QuavoLio.App.Learning.VocabularyGames.GameController()));
        // The local UTC offset is read once here, and that same value is what this client
        // receives; the current time, by contrast, comes from a delegate on each call.
        reviewView = new ReviewView(
            new ReviewApiClient(
                ApiBase,
                () => sessions.Session.AccessToken,
                learningHttpClient,
                productNetworkHealth,
                ex =>
                    diagnosticsUploader.RecordProductEvent(
                        DiagnosticProductCategory.VocabularyLookup,
                        ex),
                DateTimeOffset.Now.Offset,
                learningStore,
                () => DateTimeOffset.Now,
                membershipStatusStore.CurrentVerifiedMinuteStart));
        // The review flow counts as visible only when called on the UI thread and a main window
        // exists. Its navigation and review restore are both queued on the dispatcher.
        homeViewModel = new QuavoLio.App.Home.HomeViewModel(
            new QuavoLio.App.Home.HomeApiClient(
                ApiBase,
                () => sessions.Session.AccessToken,
                learningHttpClient,
                productNetworkHealth,
                ex =>
                    diagnosticsUploader.RecordProductEvent(
                        DiagnosticProductCategory.Home,
                        ex),
                DateTimeOffset.Now.Offset,
                () => DateTimeOffset.Now,
                static _ => { }),
            new QuavoLio.App.Home.HomeReviewFlowCoordinator(
                popView: () => uiDispatcher.TryEnqueue(() => mainWindow?.NavigateTo(new ShellDestination.Learning(ProductSurface.Vocabulary))),
                openReview: session => uiDispatcher.TryEnqueue(() => reviewView.RestoreUnstartedSession(session, DateTimeOffset.Now)),
                visible: () => uiDispatcher.HasThreadAccess && mainWindow is not null),
            uiDispatcher);
        homeViewModel.NavigationRequested += destination => mainWindow?.NavigateTo(destination);
        homeView = new QuavoLio.App.Home.HomeView(homeViewModel);
        networkRecoveryCoordinator = new NetworkRecoveryCoordinator(
            uiDispatcher,
            new TimerNetworkRestoreScheduler());
        // Each network restore starts a session recovery with diagnostics enabled; the resulting
        // task is not awaited.
        networkRecoveryCoordinator.RecoveryRequested += () =>
            _ = RecoverSessionFromNetworkAsync(diagnostic: true);
        // Used only to size the forced-claim delay: the larger of 15000 ms and the first
        // failed-attempt delay plus 5000 ms. A 30 s first delay gives 35000 ms, while a 5 s delay
        // gives 10000 ms, so the 15000 ms floor applies.
        PollingRetryService reviewRetry = new();
        reviewReminder = new ReviewReminderController(
            ApiShapingDueApi,
            new FileReviewReminderStateStore(),
            new ReviewReminderPopup(),
            staleTimeout,
            reminderPopupTimeout,
            () => sessions.Session.User is not null && mainWindow is not null,
            mainWindow?.DispatcherQueue,
            () => DateTimeOffset.Now,
            () => uiDispatcher.TryEnqueue(() => mainWindow?.NavigateTo(
                new ShellDestination.Learning(ProductSurface.Review))),
            telemetry: ReviewReminderPollResultMapper.From,
            onDeliveryFault: ex =>
                diagnosticsUploader.RecordProductEvent(
                    DiagnosticProductCategory.ReviewReminder,
                    ex),
            forceClaimDelayAfterScheduledAttempt: Math.Max(
                15000,
                (int)reviewRetry.FailedAttemptDelay(1).TotalMilliseconds + 5000));
        // A dispatcher timer with a 15 second interval; each tick starts a non-forced reminder
        // poll without awaiting it.
        reviewReminderTimer = uiDispatcher.CreateTimer();
        reviewReminderTimer.Interval = TimeSpan.FromSeconds(15);
        reviewReminderTimer.Tick += (_, _) => _ = PollReviewReminderAsync(force: false);
        tray = new TrayIconService(mainWindow.DispatcherQueue)
        {
            Theme = ResolveElementTheme(settings.AppThemePreference)
        };
        regionSelectionController = new RegionSelectionController();
        telemetry = new CurrentUxTelemetry(
            overlayWindow.Model,
            () => sessions.Session.User?.UserId);
        // Resolved on every call from the current settings view model, falling back to System
        // while it is null, so theme changes reach the tray menu and main window.
        Microsoft.UI.Xaml.ElementTheme resolveTheme() =>
            ResolveElementTheme(settingsViewModel?.AppThemePreference ?? AppThemePreference.System);
        AuthFlowObserver authFlowObserver = (eventName, error, elapsed) =>
        {
            // Auth events reach UX telemetry only when the diagnostics uploader reports the
            // product event as Saved.
            if (diagnosticsUploader.TryRecordProductEvent(
                DiagnosticProductCategory.Auth,
                elapsed)
                is DiagnosticWriteResult.Saved)
            {
                telemetry?.RecordAuth(eventName, error, elapsed);
            }
        };
        settingsView = new SettingsView(settingsViewModel, startup, resolveTheme, authFlowObserver);
        analyticsService = WindowsAnalyticsService.CreateProduction(new AnalyticsRequestTransport(
            httpClient,
            RouteCore,
            attempt => licenseRecovery.ReadForFirstScopedAttempt(
                attempt,
                sessions.Session.User?.UserId,
                ApiBase)));
        journey = new NewUserJourneyTracker(new JourneyRequestTransport(
            httpClient,
            RouteCore));
        // Journey state gets a five-second budget. A timeout or HTTP failure is swallowed, so
        // startup continues without it.
        using var startupTokenSource = new CancellationTokenSource(
            TimeSpan.FromSeconds(5));
        try
        {
            await journey.LoadAsync(startupTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (HttpRequestException)
        {
        }
        var reconciled = await new AnalyticsStartupReconciler(
            settingsStore,
            settingsWriter,
            journey,
            settings,
            () => settingsViewModel?.IsAcknowledged == true,
            TimeSpan.FromSeconds(5)).ReconcileAsync();
        // When the reconciler reports a change, acknowledgment is set to true and the settings
        // flush is started without waiting for it.
        if (reconciled)
        {
            settingsViewModel.IsAcknowledged = true;
            _ = settingsWriter.FlushAsync();
        }
        // Shell and analytics consent follow the acknowledgment value as it stands after
        // reconciliation.
        _ = shell.SetAnalyticsConsentAsync(settingsViewModel.IsAcknowledged);
        analyticsService.ApplyConsent(
            settingsViewModel.IsAcknowledged
                ? AnalyticsConsent.OptedIn
                : AnalyticsConsent.OptedOut);
        // Queues the settings but does not flush them, then updates shell and analytics consent.
        // Without a journey tracker, a diagnostics upload is queued at once under a new id;
        // otherwise the upload is queued after the journey step.
        settingsViewModel.AcknowledgmentChanged = accepted =>
        {
            settings.Acknowledged = accepted;
            settingsWriter.Queue(settings);
            _ = shell.SetAnalyticsConsentAsync(accepted);
            analyticsService.ApplyConsent(accepted
                ? AnalyticsConsent.OptedIn
                : AnalyticsConsent.OptedOut);
            if (journey is null)
            {
                diagnosticsUploader?.Enqueue(Guid.NewGuid());
                return;
            }
            _ = EnqueueDiagnosticsUploadAfterJourneyAsync(accepted);
        };
        // The menu model takes two capture callbacks for Reselect and two for PrimaryTranslation,
        // in the order the model's constructor expects. The quit task is discarded.
        trayMenuWindow = new TrayMenuWindow(new TrayMenuModel(
            shell,
            ShowMainWindow,
            () => _ = MasterCaptureAsync(AppCommand.Reselect),
            () => _ = MasterCaptureAsync(AppCommand.PrimaryTranslation),
            () => _ = MasterCaptureAsync(AppCommand.PrimaryTranslation),
            () => _ = MasterCaptureAsync(AppCommand.Reselect),
            () => _ = MasterCaptureAsync(AppCommand.OverlayVisibilityToggle),
            () => _ = Quit(),
            ToggleStartOnLogin,
            resolveTheme));
        mainWindow.ResolveElementTheme = resolveTheme;
        // The left-press fallback applies only while the custom menu is in use and hidden; the
        // right-press fallback applies only while the native menu is in use and hidden.
        tray.FallbackLeftPressedCondition = () => inputPresentationGate.CanTrayFallbackSelect
            && !tray.UsingNativeContextMenu && !trayMenuWindow.IsVisible;
        tray.FallbackRightPressedCondition = () => inputPresentationGate.CanTrayFallbackSelect
            && tray.UsingNativeContextMenu && !trayMenuWindow.IsVisible;
        // When the custom menu switches to native, the native menu opens at the custom menu's
        // position.
        trayMenuWindow.MenuSwitchedToNative += () => tray.SwitchToNativeMenu(trayMenuWindow.GetMenuPosition(false));
        recoveryCoordinator = new RecoveryCoordinator(
            httpClient,
            SessionRecovery,
            restartRequired,
            new NativeTrayHealthController(tray),
            new NativeSystemHealthController(shell),
            new LockedOverlayHealthController(overlayWindow));
        // Resolved once for local preview access at startup without waiting, before the periodic
        // retries start at the end of composition.
        _ = recoveryCoordinator.ResolveAsync(
            FeatureAccess.ForLocalPreview(),
            RecoveryCause.LocalPreview,
            SystemRuntimeSnapshot.ForCurrent(),
            CancellationToken.None);
        diagnosticLog = localDiagnosticLog;
        await AssembleCrashPackagesAsync(crashPackageStore);
        // Now that the uploader exists, a normal sink with upload replaces the local-only sink for
        // milestones and the final startup diagnostic.
        var normalDiagnosticSink = CreateNormalDiagnosticSink(
            eventSource,
            localDiagnosticLog,
            diagnosticsUploader);
        diagnosticsUploader.RecordLifecycle(
            DiagnosticsLifecycleCategory.ClientStarted,
            mainWindow.Visible,
            elapsedTicks: null,
            TimeSpan.Zero);
        AttachStartupMilestones(bootstrap.Store, normalDiagnosticSink, eventSource);
        var startupMilestones = new ClientStartupMilestoneTracker();
        startupMilestones.AttachOverlayPresentation(overlayWindow);
        LogUxRediscoveryEvent("StartupCompleted", startupMilestones.StartupTicks);
        // Declared first so the lambda can refer to itself. It unsubscribes on the first resize,
        // so only the first overlay presentation is logged.
        EventHandler<LookupOverlayResizedEventArgs> overlayResizeHandler = null!;
        overlayResizeHandler = (_, resized) =>
        {
            overlayWindow.OverlayResized -= overlayResizeHandler;
            if (resized.Presentation is not null)
                LogReadableOverlayPresentation(resized.Presentation);
        };
        overlayWindow.OverlayResized += overlayResizeHandler;
        // Composition cannot continue without a discovered product URL.
        shell.AppUrl = Discovery.ProductUrl
            ?? throw new InvalidOperationException("Product URL discovery failed.");
        // Because of the short-circuit, the stored re-login intent is consumed only when the
        // recovery decision is not already AuthRequired.
        authShownRecorded = recovery.Decision == StartupRecoveryDecision.AuthRequired
            || TryConsumeStoredReLoginIntent();
        var authStep = authShownRecorded ? AuthFlowStep.LoginForm : AuthFlowStep.RegistrationForm;
        authView.EnterReturningAccount(authStep == AuthFlowStep.LoginForm);
        ShellDestination? returningDestination = null;
        // Replay runs only when the bootstrap did not already recover the session and the launch
        // is a background or version-update start.
        var canRestoreSession = startupBootstrap?.WasSessionRecovered != true
            && (startupBootstrap?.Mode == StartupMode.VersionUpdateBackground || background);
        if (canRestoreSession)
        {
            var replay = await ReplayAuthSessionAsync(CancellationToken.None);
            setAuthProgress(AuthProgress.RecoveringSession);
            /* A failed restore must land on the login gate, not the
               blank first-run register form. Surface the offline demo when
               the gate cannot be shown, and say what happened — a bare form
               is indistinguishable from an app with nothing to offer. */
            void failRestoreToLogin(string message)
            {
                authView.EnterReturningAccount(true);
                authStep = AuthFlowStep.LoginForm;
                if (!offDemo.TryShow())
                    _ = authView.EnterOfflineDemoAsync(downloaded: false);
                try { authView.ShowError(message); } catch { }
            }
            // RenewalPending sends the user to login with a timeout message. Authenticated needs a
            // user, a recorded license and a commit under the replay's generation before the
            // product is marked ready; any failure falls back to login. Every other assessment
            // with a requested token, or in version-update mode, also falls back to login.
            switch (replay.Assessment)
            {
                case ReplayAssessment.RenewalPending:
                    failRestoreToLogin(
                        "QuavoLio could not reconnect in the time allowed. "
                        + "This sign-in may have expired \u2014 sign in again.");
                    break;
                case ReplayAssessment.Authenticated:
                    if (replay.Request?.User is { } user)
                    {
                        var headers = replay.Request.ResponseHeaders;
                        if (licenseRecovery.TryRecord(user.UserId, ApiBase, user, headers)
                            && sessions.TryCommitVerifiedUser(replay.Request.Generation, user))
                        {
                            productCompositionReady = true;
                            _ = FinishAuthenticatedReplayAsync(replay.Request, bootstrap.Store);
                        }
                        else failRestoreToLogin(
                            "QuavoLio could not verify this sign-in. Please sign in again.");
                    }
                    else failRestoreToLogin(
                        "QuavoLio could not verify this sign-in. Please sign in again.");
                    break;
                default:
                    // Records whether this non-authenticated replay had sent an access token, that
                    // is, whether an existing authentication was rejected.
                    unauthenticatedReplayInvalidatedAuthentication = replay.Request
                        ?.RequestedAccessToken is not null;
                    if (startupBootstrap?.Mode == StartupMode.VersionUpdateBackground
                        || replay.Request?.RequestedAccessToken is not null)
                    {
                        failRestoreToLogin(
                            "QuavoLio could not verify this sign-in. Please sign in again.");
                        break;
                    }
                    // A returning destination is looked up only in background launches. With a
                    // destination the registration step is used; otherwise the session coordinator
                    // chooses the step.
                    returningDestination = background
                        ? await offlineSidebarOnboarding.GetReturningDestinationAsync(
                            CancellationToken.None)
                        : null;
                    authStep = returningDestination is null
                        ? await sessions.GetStartupStepAsync(CancellationToken.None)
                        : AuthFlowStep.RegistrationForm;
                    if (background) InitializeTray();
                    break;
            }
        }
        else if (startupBootstrap?.WasSessionRecovered == true)
        {
            // A session the bootstrap recovered is signed out here and not replayed.
            sessions.SignOut();
            setAuthProgress(AuthProgress.RecoveringSession);
        }
        // Expired-token refresh starts only on foreground launches without a recovered session.
        if (startupBootstrap?.WasSessionRecovered != true && !background)
            _ = authView.BeginStartupExpiredTokenRefreshAsync();
        // The startup diagnostic is written before the window shows. Background launches never
        // show the window here.
        normalDiagnosticSink.Write(CreateStartupDiagnostic());
        if (!background) mainWindow.Show();
        // Runs after composition so that an installer request that arrived earlier finds shell set
        // and can start.
        TryStartInstallerShutdown();
        singleInstance.StartListening();
        recoveryCoordinator.StartRetries();
        networkRecoveryCoordinator.Start();
        // Background launches force the first reminder poll; foreground launches do not.
        _ = PollReviewReminderAsync(force: background);
        crashDumpService?.UpdateStartupPhase(CrashStartupPhase.Ready);
        bootstrap.Store.MarkReady(bootstrap.LaunchRecord.LaunchId);
        _ = authView.BeginStartupWebContentWarmupAsync();
        _ = startup.EnsureEnabledAsync();
    }

    private StartupDiagnostic CreateStartupDiagnostic()
    {
        // Elapsed time runs from the launch record's start to now. Ticks are 100 ns, so dividing
        // by 10 gives microseconds; 2.5 s is 25,000,000 ticks, or 2,500,000 µs. The value is
        // clamped between 0 (clock moved back) and one hour.
        var attempt = startupBootstrap?.LaunchRecord
            ?? throw new InvalidOperationException("Startup diagnostics require bootstrap state.");
        var now = DateTimeOffset.UtcNow;
        var elapsedMicroseconds = Math.Clamp((now - attempt.StartUtc).Ticks / 10, 0L, 3_600_000_000L);
        // A mode with no mapping throws instead of being reported under some other mode.
        var mode = attempt.Mode switch
        {
            StartupMode.Normal => DiagnosticStartupMode.Normal,
            StartupMode.VersionUpdateBackground => DiagnosticStartupMode.VersionUpdateBackground,
            StartupMode.Recovery => DiagnosticStartupMode.Recovery,
            StartupMode.SafeMode => DiagnosticStartupMode.SafeMode,
            _ => throw new ArgumentOutOfRangeException()
        };
        return new StartupDiagnostic(
            now,
            DiagnosticSeverity.Info,
            QuavoLioEventSource.Log.LaunchId,
            QuavoLioEventSource.Log.SessionId,
            StartupStage.Ready,
            mode,
            elapsedMicroseconds);
    }

    /// <summary>
    /// Close-to-tray education runs only when the window is not kept in the taskbar, and a null
    /// settings view model counts as not kept. The window is hidden in finally, so it hides even if
    /// education throws.
    /// </summary>
    private async Task OnMainWindowCloseRequestedAsync()
    {
        if (mainWindow is null) return;
        try
        {
            if (settingsViewModel?.ShowInTaskbar != true && closeToTrayEducation is not null)
                await closeToTrayEducation.ShowIfNeededAsync(
                    showMainWindow: false,
                    showInAppFallbackAsync: mainWindow.ShowCloseToTrayFallbackAsync,
                    cancellationToken: CancellationToken.None);
        }
        finally
        {
            mainWindow.Hide();
        }
    }

    /// <summary>
    /// Any assembly failure is swallowed, so crash evidence problems never block startup.
    /// </summary>
    private static async Task AssembleCrashPackagesAsync(ICrashPackageStore crashPackageStore)
    {
        try
        {
            await crashPackageStore.AssemblePendingAsync(CancellationToken.None);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Does nothing outside Safe Mode. In Safe Mode it runs the shutdown with a normal reason.
    /// </summary>
    private Task OnSafeModeCloseRequestedAsync()
    {
        if (safeModeShutdown is null) return Task.CompletedTask;
        return safeModeShutdown.ExitAsync(ShutdownReason.Normal, CancellationToken.None);
    }

    /// <summary>
    /// Marshalled to the UI dispatcher so the shutdown flags are read and written only on that
    /// thread.
    /// </summary>
    private void OnInstallerShutdownRequested()
    {
        uiDispatcher.TryEnqueue(() =>
        {
            installerShutdownRequested = true;
            TryStartInstallerShutdown();
        });
    }

    /// <summary>
    /// Requires a pending request that has not started. Safe Mode exits through its own shutdown.
    /// In the shell, a request that arrives before shell exists stays pending until composition
    /// calls this again.
    /// </summary>
    private void TryStartInstallerShutdown()
    {
        if (!installerShutdownRequested || installerShutdownStarted)
            return;
        if (safeModeShutdown is not null)
        {
            installerShutdownStarted = true;
            _ = OnSafeModeCloseRequestedAsync();
            return;
        }
        if (shell is null)
            return;
        installerShutdownStarted = true;
        _ = RunInstallerShutdownAsync(shell);
    }

    /// <summary>
    /// The channel is completed in finally, so the installer is signalled even when the
    /// queued-update quit throws.
    /// </summary>
    private async Task RunInstallerShutdownAsync(ShellViewModel currentShell)
    {
        try
        {
            await currentShell.QuitForQueuedUpdateAsync(CancellationToken.None);
        }
        finally
        {
            CompleteInstallerShutdown();
        }
    }

    private void CompleteInstallerShutdown()
    {
        // The field is cleared before signalling, so a repeated call finds null and returns.
        var channel = installerShutdown;
        if (channel is null)
            return;
        installerShutdown = null;
        channel.SignalCompleted();
        channel.Dispose();
    }

    /// <summary>
    /// The Settings action shows the main window. Any other action quits through the shell, and
    /// does nothing if shell was never built.
    /// </summary>
    private void OnCloseToTrayNoticeAction(CloseToTrayNoticeAction action)
    {
        uiDispatcher.TryEnqueue(async () =>
        {
            if (action == CloseToTrayNoticeAction.Settings)
                mainWindow?.Show();
            else if (shell is not null)
                await shell.QuitAsync(CancellationToken.None);
        });
    }
}
