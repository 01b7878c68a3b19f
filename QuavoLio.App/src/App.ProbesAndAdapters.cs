/*
 * Holds App's self-test probes and the small adapter classes behind the shell, settings and
 * recovery interfaces. Each probe drives one feature from start to finish (region selection,
 * region capture or the lookup overlay) and then ends the process through Environment.Exit,
 * returning 0 on success and 1 on failure. The two region probes write a JSON result to the path
 * that ReadProbeResultPath takes from the arguments. ShellSettingsRuntime keeps default shortcuts
 * until AttachInputMonitors and the Attach...Updater calls supply the monitors and callbacks that
 * its setters forward to. ShowTrayMenuAsync creates the tray menu window on first use and shows it
 * on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using QuavoLio.App.Auth;
using QuavoLio.App.Capture;
using QuavoLio.App.Compatibility;
using QuavoLio.App.Diagnostics;
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Protocol;
using QuavoLio.App.Learning;
using QuavoLio.App.Membership;
using QuavoLio.App.Platform;
using QuavoLio.App.Recovery;
using QuavoLio.App.SafeMode;
using QuavoLio.App.Shell;
using QuavoLio.App.Settings;
using QuavoLio.App.Tooltips;
using QuavoLio.App.UiAutomation;
using QuavoLio.App.Audio;
using QuavoLio.App.Motion;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Audio;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.Input;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Policy;
using QuavoLio.Core.Protocol;
using QuavoLio.Core.Recovery;
using QuavoLio.Core.Settings;
using QuavoLio.Core.Shell;
using QuavoLio.Core.Updates;
using QuavoLio.Core.Work;
using QuavoLio.Lookup.Contracts;
using QuavoLio.Lookup.Contracts.Localization;
using QuavoLio.Presentation;

namespace QuavoLio.App;

public partial class App : Application
{
    private static readonly Uri ProductionApiBaseUri = new("https://api.lookup-service.example/v1");

    /// <summary>
    /// Simulates one drag through RegionSelectionController and checks that it produces a real
    /// capture. passed stays false unless every step succeeds, and any exception is recorded in
    /// failure as its full text.
    /// </summary>
    private static async Task RunRegionSelectionWindowProbeAsync(string resultPath)
    {
        var passed = false;
        string? failure = null;
        PixelRect? selection = null;
        try
        {
            // A single 15-second budget covers the selection, the settle delay and the capture, so
            // a hung step ends in an exception and is not left waiting.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var controller = new RegionSelectionController(new RegionCaptureService());
            var x = GetSystemMetrics(76);
            var y = GetSystemMetrics(77);
            var width = GetSystemMetrics(78);
            var height = GetSystemMetrics(79);
            // The drag starts 100 px left of and 70 px above the centre of the measured area,
            // clamped at its origin. For x=0 and width=1920 that gives 860. For a width of 150,
            // width/2-100 is negative, so startX falls back to x.
            var startX = x + Math.Max(0, width / 2 - 100);
            var startY = y + Math.Max(0, height / 2 - 70);
            // The selection task is started before the gestures are injected so that it is already
            // waiting when Completed arrives.
            var selectionTask = controller.SelectFromShortcutAsync(0, timeout.Token);
            controller.BeginNativeSelection(new RegionSelectionGestureRequest(
                RegionSelectionGesturePhase.Began,
                startX,
                startY,
                startX + 8,
                startY + 8,
                0));
            // The completed gesture ends 200 by 140 px from the start point. The pass check below
            // only needs at least 8 by 8.
            controller.CompleteNativeSelection(new RegionSelectionGestureRequest(
                RegionSelectionGesturePhase.Completed,
                startX,
                startY,
                startX + 200,
                startY + 140,
                1));
            selection = await selectionTask;
            // Waits for the selection window to finish closing before capturing, so the capture is
            // taken after the window has gone.
            await Task.Delay(RegionSelectionController.WindowCloseSettleDelay, timeout.Token);
            var result = selection is { } bounds
                ? await controller.CaptureAsync(bounds, 0, timeout.Token)
                : null;
            passed = result is not null
                && result.ImageBytes is { Length: > 0 }
                && selection is { Width: >= 8, Height: >= 8 };
            if (!passed)
            {
                failure = "The selection window did not return a usable captured image.";
            }
        }
        catch (Exception exception)
        {
            failure = exception.ToString();
        }

        // If the result file cannot be written, the run is forced to exit with 1 even when the
        // capture passed, so a passing code always comes with a readable result file.
        try
        {
            await File.WriteAllTextAsync(
                resultPath,
                JsonSerializer.Serialize(new { passed, selection, failure }, JsonSerializerOptions.Web));
        }
        catch
        {
            passed = false;
        }

        Environment.Exit(passed ? 0 : 1);
    }

    /// <summary>
    /// Captures a fixed 200 by 120 rectangle near the centre of the measured area by calling the
    /// capture service directly, with no simulated drag. The selection controller is only created
    /// and warmed up alongside it.
    /// </summary>
    private static async Task RunRegionCaptureProbeAsync(string resultPath)
    {
        var passed = false;
        string? failure = null;
        PixelRect? selection = null;
        var imageLength = 0;
        try
        {
            var probeHost = new Window();
            probeHost.Activate();
            var x = GetSystemMetrics(76);
            var y = GetSystemMetrics(77);
            var width = GetSystemMetrics(78);
            var height = GetSystemMetrics(79);
            selection = new PixelRect(x + Math.Max(0, width / 2 - 100), y + Math.Max(0, height / 2 - 60), 200, 120);
            var service = new RegionCaptureService();
            using var selectionWindow = new RegionSelectionController(service);
            selectionWindow.WarmUp();
            var result = await service.CaptureAsync(selection.Value, 96, CancellationToken.None);
            imageLength = result.ImageBytes.Length;
            // The image counts as valid only when it has at least four bytes, starts with the JPEG
            // start-of-image marker 0xFF 0xD8 and ends with the end-of-image marker 0xFF 0xD9. A
            // JPEG that was cut short fails the end check.
            passed = imageLength >= 4
                && result.ImageBytes[0] == 0xFF
                && result.ImageBytes[1] == 0xD8
                && result.ImageBytes[^2] == 0xFF
                && result.ImageBytes[^1] == 0xD9;
            if (!passed)
            {
                failure = "The capture service did not return a valid JPEG image.";
            }
        }
        catch (Exception exception)
        {
            failure = exception.ToString();
        }

        try
        {
            await File.WriteAllTextAsync(
                resultPath,
                JsonSerializer.Serialize(new { passed, selection, imageLength, failure }, JsonSerializerOptions.Web));
        }
        catch
        {
            passed = false;
        }

        Environment.Exit(passed ? 0 : 1);
    }

    /// <summary>
    /// Returns the full path of the argument that follows "--result", matched without regard to
    /// case, with surrounding quotes removed. A relative value is resolved against the current
    /// directory. If "--result" is missing, or is the last argument with no value after it, a new
    /// uniquely named JSON file in the temp folder is used.
    /// </summary>
    private static string ReadProbeResultPath(IReadOnlyList<string> arguments)
    {
        for (var i = 0; i + 1 < arguments.Count; i++)
        {
            if (string.Equals(arguments[i], "--result", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(arguments[i + 1].Trim('"'));
            }
        }

        return Path.Combine(
            Path.GetTempPath(),
            $"hover-region-selection-{Guid.NewGuid():N}.json");
    }

    /// <summary>
    /// Catches any failure from the overlay probe, writes its full text to a fixed file in the temp
    /// folder and exits with 1. A successful probe exits by itself.
    /// </summary>
    private async Task RunLookupOverlayProbeWithDiagnosticsAsync(bool diagnosticWindow)
    {
        try
        {
            await RunLookupOverlayProbeAsync(diagnosticWindow);
        }
        catch (Exception exception)
        {
            var path = Path.Combine(Path.GetTempPath(), "quavolio-overlay-probe-error.txt");
            await File.WriteAllTextAsync(
                path,
                exception.ToString());
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Shows the overlay first in the Loading state, then 350 ms later in the Success state with a
    /// sample entry, using the same lookup id 1 and trigger context. This exercises the move from
    /// loading to result on a single presenter.
    /// </summary>
    private async Task RunLookupOverlayProbeAsync(bool diagnosticWindow)
    {
        var viewModel = new LookupOverlayViewModel(new DispatcherQueueOverlayFrameScheduler(this.uiDispatcher));
        using var presenter = new LookupOverlayPresenter(
            this.uiDispatcher,
            viewModel,
            diagnosticWindow);
        await presenter.ShowAsync(LookupPresentationMapper.Map(new LookupState(
            1,
            LookupStatus.Loading,
            new LookupTriggerContext(1, 800, 400, "auto", "zh-Hans", "probe", 96),
            null,
            null,
            null,
            null)));
        await Task.Delay(350);
        var entry = new TranslationEntry(
            "example",
            "noun",
            "a representative instance used to explain or test an idea",
            "Clear examples make complex ideas easier to understand.",
            "清晰的例子让复杂概念更容易理解。",
            "/ɪɡˈzɑːmpəl/",
            new Uri("https://audio.test/example.mp3"),
            "en");
        await presenter.ShowAsync(LookupPresentationMapper.Map(new LookupState(
            1,
            LookupStatus.Success,
            new LookupTriggerContext(1, 800, 400, "auto", "zh-Hans", "probe", 96),
            null,
            null,
            new LookupResponse(
                "probe",
                new SelectedUnit("example", "example", "zh-Hans", new BoundingBox(0, 0, 1, 1), 1),
                entry,
                null,
                null),
            null)));
        // Keeps the overlay open for inspection, for 30 seconds when diagnosticWindow is set and 5
        // seconds otherwise, before exiting with 0.
        await Task.Delay(
            diagnosticWindow
                ? TimeSpan.FromSeconds(30)
                : TimeSpan.FromSeconds(5));
        Environment.Exit(0);
    }

    /// <summary>
    /// Converts an enrollment snapshot into presentation flags. An entry counts as pending only
    /// while no failure is recorded, so a snapshot that is both pending and Skipped shows only as
    /// skipped. Skipped and Failed each set their own flag, and FailureKind is passed through
    /// unchanged.
    /// </summary>
    internal static LookupEnrollmentPresentationState LearningState(
        Guid id,
        LookupEnrollmentSnapshot snapshot) =>
        new(
            id,
            snapshot.IsPending && snapshot.Failure is null,
            snapshot.IsSaved,
            snapshot.Failure == WordEnrollmentFailure.Skipped,
            snapshot.Failure == WordEnrollmentFailure.Failed,
            snapshot.FailureKind);

    /// <summary>
    /// Input monitor that never runs. Start and Stop do nothing and IsRunning is always false.
    /// </summary>
    private sealed class DisabledInputMonitor : IInputMonitorController
    {
        public bool IsRunning => false;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }

    private sealed class ShellSettingsAdapter(SettingsViewModel viewModel) : IShellSettings
    {
        public ValueTask FlushAsync(CancellationToken cancellationToken) =>
            viewModel.FlushAsync(cancellationToken);
    }

    private sealed class AppBackgroundWorkers(
        Func<CancellationToken, ValueTask> stop) : IBackgroundWorkerController
    {
        public ValueTask StopAsync(CancellationToken cancellationToken) =>
            stop(cancellationToken);
    }

    /// <summary>
    /// One adapter serves both the lookup and recovery interfaces. Cancelling the lookup and its
    /// pronunciation is the same as closing: audio stops first, then the coordinator closes.
    /// </summary>
    private sealed class CoordinatorLookupRuntime(
        LookupCoordinator coordinator,
        IAudioPlayer audio) : ILookupRuntime, IRecoveryLookupRuntime
    {
        public ValueTask CancelLookupAndPronunciationAsync(CancellationToken cancellationToken) =>
            CloseAsync(cancellationToken);

        public async ValueTask CloseAsync(CancellationToken cancellationToken)
        {
            audio.Stop();
            await coordinator.CloseAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Closing is passed to the overlay. IsValid is fixed at false, and reapplying geometry only
    /// checks for cancellation before it completes.
    /// </summary>
    private sealed class AppRecoveryPresentation(
        ILookupPresentation overlay) : IRecoveryPresentation
    {
        private readonly ILookupPresentation overlay = overlay ??
            throw new ArgumentNullException(nameof(overlay));

        public bool IsValid => false;

        public ValueTask CloseAsync(CancellationToken cancellationToken) =>
            overlay.CloseAsync(cancellationToken);

        public ValueTask ReapplyGeometryAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// A refresh only checks for cancellation and then completes. No topology state is kept.
    /// </summary>
    private sealed class DynamicDisplayTopologyRecovery : IDisplayTopologyRecovery
    {
        public ValueTask RefreshAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class SessionSettingsAccount(SessionCoordinator sessions) : ISettingsAccount
    {
        /// <summary>
        /// Uses the email of the active session's user, then the cached user's, then the localized
        /// "active account" text when neither is available.
        /// </summary>
        public string Email => sessions.Session.User?.Email ??
            sessions.CachedUser?.Email ??
            LocalizedCopy.Text("settings.account.active");

        public Task SignOutAsync(CancellationToken cancellationToken) =>
            sessions.LogoutAsync(cancellationToken);
    }

    /// <summary>
    /// The lookup and region shortcuts start as the validated defaults. Until AttachInputMonitors
    /// runs, the setters only store the new binding, because the monitor fields are null and the ?.
    /// calls do nothing.
    /// </summary>
    private sealed class ShellSettingsRuntime : ISettingsRuntime
    {
        private readonly Func<ShellViewModel?> getShell;
        private readonly Func<NetworkConnectionMode, Task>? setNetworkConnectionMode;
        private NativeInputMonitorController? inputMonitor;
        private NativeInputMonitorController? regionInputMonitor;
        private Func<ShortcutBinding, bool>? updateSelectShortcutFunc;
        private Func<ShortcutBinding, bool>? updateInputShortcutFunc;
        private Func<ShortcutBinding, ShortcutBinding, Task>? updateAdministratorShortcutsFunc;
        private ShortcutBinding lookupShortcut;
        private ShortcutBinding regionShortcut;

        public ShellSettingsRuntime(
            Func<ShellViewModel?> getShell,
            Func<NetworkConnectionMode, Task>? setNetworkConnectionMode = null)
        {
            this.getShell = getShell;
            this.setNetworkConnectionMode = setNetworkConnectionMode;
            this.lookupShortcut = ShortcutBinding.ValidatedDefault;
            this.regionShortcut = ShortcutBinding.ValidatedRegionDefault;
        }

        /// <summary>
        /// Reports false when no shell view model exists yet.
        /// </summary>
        public bool HookHealthy => this.getShell()?.State.HookHealthy ?? false;

        public void AttachInputMonitors(
            NativeInputMonitorController lookup,
            NativeInputMonitorController region,
            ShortcutBinding currentShortcut,
            ShortcutBinding currentRegionShortcut)
        {
            // All four arguments are required, and the stored shortcuts are replaced by the
            // bindings currently in effect so that later updater calls send the real pair.
            this.inputMonitor = lookup ?? throw new ArgumentNullException(nameof(lookup));
            this.regionInputMonitor = region ?? throw new ArgumentNullException(nameof(region));
            this.lookupShortcut = currentShortcut ?? throw new ArgumentNullException(nameof(currentShortcut));
            this.regionShortcut = currentRegionShortcut
                ?? throw new ArgumentNullException(nameof(currentRegionShortcut));
        }

        public void AttachAdministratorShortcutUpdater(
            Func<ShortcutBinding, ShortcutBinding, Task> updater) =>
            this.updateAdministratorShortcutsFunc = updater
                ?? throw new ArgumentNullException(nameof(updater));

        public void AttachSelectShortcutUpdater(Func<ShortcutBinding, bool> updater) =>
            updateSelectShortcutFunc = updater ?? throw new ArgumentNullException(nameof(updater));

        public void AttachInputShortcutUpdater(Func<ShortcutBinding, bool> updater) =>
            updateInputShortcutFunc = updater ?? throw new ArgumentNullException(nameof(updater));

        public void SetPaused(bool paused)
        {
            var shell = this.getShell();
            if (shell is null)
            {
                return;
            }
            shell.UpdateState(shell.State with { IsPaused = paused });
        }

        /// <summary>
        /// The monitor is updated first, then the stored binding. The administrator updater always
        /// receives both current bindings, so changing one shortcut also sends the other,
        /// unchanged. Its task is not awaited, so a failure there does not reach the caller.
        /// </summary>
        public void SetShortcut(ShortcutBinding shortcut)
        {
            ArgumentNullException.ThrowIfNull(shortcut);
            this.inputMonitor?.SetShortcut(shortcut);
            this.lookupShortcut = shortcut;
            _ = this.updateAdministratorShortcutsFunc?.Invoke(this.lookupShortcut, this.regionShortcut);
        }

        public void SetRegionShortcut(ShortcutBinding shortcut)
        {
            ArgumentNullException.ThrowIfNull(shortcut);
            this.regionInputMonitor?.SetRegionShortcut(shortcut);
            this.regionShortcut = shortcut;
            _ = this.updateAdministratorShortcutsFunc?.Invoke(this.lookupShortcut, this.regionShortcut);
        }

        /// <summary>
        /// With no updater attached, the change is silently accepted. The method throws only when
        /// an attached updater returns false.
        /// </summary>
        public void SetSelectShortcut(ShortcutBinding shortcut)
        {
            if (this.updateSelectShortcutFunc is not null && !this.updateSelectShortcutFunc(shortcut))
            {
                throw new InvalidOperationException("Failed to register select shortcut.");
            }
        }

        /// <summary>
        /// Completes at once when no network-mode callback was supplied.
        /// </summary>
        public Task SetNetworkConnectionModeAsync(NetworkConnectionMode mode) =>
            this.setNetworkConnectionMode?.Invoke(mode) ?? Task.CompletedTask;

        public void SetInputShortcut(ShortcutBinding shortcut)
        {
            if (this.updateInputShortcutFunc is not null && !this.updateInputShortcutFunc(shortcut))
            {
                throw new InvalidOperationException("Failed to register input shortcut.");
            }
        }
    }

    /// <summary>
    /// When the tray window theme is applied, the method yields once before queuing the menu work,
    /// so that the menu is shown in a later dispatcher turn. The result of TryEnqueue is ignored,
    /// so a rejected enqueue shows nothing.
    /// </summary>
    private async Task ShowTrayMenuAsync(TrayMenuRequest request)
    {
        if (TryApplyTrayIconWindowTheme())
        {
            await Task.Yield();
        }

        _ = this.uiDispatcher.TryEnqueue(DispatcherQueuePriority.High, () =>
        {
            try
            {
                // Refreshes the startup status before it is read below, so the menu shows the
                // current launch-at-startup value from settings rather than the value in the
                // request.
                this.settingsViewModel?.RefreshStartupStatus();
                // The window is created once and subscribed to OnTrayCommand once. Later calls
                // reuse it, so the handler is not added twice.
                if (this.trayMenuWindow is null)
                {
                    this.trayMenuWindow = new TrayMenuWindow();
                    this.trayMenuWindow.CommandInvoked += this.OnTrayCommand;
                }

                var launchAtStartup = this.settingsViewModel?.LaunchAtStartup ?? request.LaunchAtStartup;
                this.trayMenuWindow.Show(
                    request with { LaunchAtStartup = launchAtStartup },
                    AppLanguageRuntime.Language,
                    ResolveElementTheme(this.settingsViewModel?.ThemePreference ?? AppThemePreference.System));
            }
            catch (Exception exception)
            {
                // Any exception raised while building or showing the menu is caught here and goes
                // no further than this callback.
                _ = exception;
            }
        });
    }
}
