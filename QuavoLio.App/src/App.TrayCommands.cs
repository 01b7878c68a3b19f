/*
 * Handles tray menu commands by showing the window, navigating the shell, flipping settings,
 * checking for updates, opening a support mail or showing panels. It also shuts down safe mode and
 * presents the input translation panel. Safe-mode shutdown flushes settings, then diagnostics,
 * then disposes workers. Each flush failure is traced without stopping the next step. Installer
 * shutdown completion is reached in a finally block.
 */
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Shell;
using QuavoLio.Lookup.Contracts.Localization;
using Microsoft.UI.Xaml;
using Windows.System;

namespace QuavoLio.App;

public partial class App : Application
{
    private async Task HandleTrayCommandAsync(TrayCommand command)
    {
        // Without a shell no command is handled, not even Open, which never touches it.
        if (shell is null) return;
        try
        {
            switch (command)
            {
                case TrayCommand.Open:
                    mainWindow?.Show();
                    break;
                case TrayCommand.OpenVocabulary:
                    ShowTrayDestination(ShellDestination.Vocabulary);
                    break;
                case TrayCommand.OpenReview:
                    ShowTrayDestination(ShellDestination.Review);
                    break;
                case TrayCommand.OpenSettings:
                    ShowTrayDestination(ShellDestination.Settings);
                    break;
                case TrayCommand.PauseResume:
                    if (settingsViewModel is not null)
                        await settingsViewModel.SetLookupPausedAsync(!shell.State.IsPaused, CancellationToken.None);
                    break;
                case TrayCommand.ToggleLaunchAtStartup:
                    if (settingsViewModel is not null)
                        await settingsViewModel.SetLaunchAtStartupAsync(!settingsViewModel.LaunchAtStartup, CancellationToken.None);
                    break;
                case TrayCommand.Quit:
                    await shell.QuitAsync(CancellationToken.None);
                    break;
                case TrayCommand.CheckForUpdates:
                    mainWindow?.Show();
                    if (updateViewModel is not null)
                        await updateViewModel.CheckAsync(CancellationToken.None);
                    break;
                case TrayCommand.ContactSupport:
                    await Launcher.LaunchUriAsync(SupportContact.MailUri(AppLanguageRuntime.Language));
                    break;
                case TrayCommand.About:
                    await ShowAboutAsync();
                    break;
                case TrayCommand.OpenInputTranslation:
                    await ShowInputTranslationAsync(false);
                    break;
            }
        }
        catch (Exception exception)
        {
            // Failures from any command, including awaited ones, are traced here, so the task
            // never faults back to whoever raised the tray command.
            System.Diagnostics.Trace.WriteLine($"Tray command {command} failed: {exception}");
        }
    }

    private async Task ShutdownSafeModeAsync()
    {
        try
        {
            if (safeModeShutdown is not null)
            {
                try
                {
                    await safeModeShutdown.FlushSettingsAsync(CancellationToken.None);
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Trace.WriteLine($"Safe mode settings flush failed: {exception}");
                }
                try
                {
                    await safeModeShutdown.FlushDiagnosticsAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Trace.WriteLine($"Safe mode diagnostics flush failed: {exception}");
                }
                // Worker disposal has no catch of its own; a failure here falls to the empty outer
                // catch, so single-instance disposal and exit still run.
                await safeModeShutdown.DisposeWorkersAsync(CancellationToken.None);
            }
        }
        catch (Exception)
        {
        }
        try
        {
            DisposeSingleInstance();
        }
        catch (Exception)
        {
        }
        try
        {
            // If Exit throws, the finally still completes installer shutdown before the exception
            // leaves this method.
            mainWindow?.Exit();
        }
        finally
        {
            CompleteInstallerShutdown();
        }
    }

    private async Task ShowInputTranslationAsync(bool toggle)
    {
        // A validator is captured only for the toggle path; the tray passes false, so it stays
        // null.
        var admittedAuthorization = toggle ? shortcutAdmission?.CaptureValidator() : null;
        var input = inputTranslatePanel;
        if (input is null) return;
        var account = membershipStatusStore?.CurrentContext();
        // The guard is captured for the user present at call time, before any awaiting.
        var authorizationGuard = sessions?.CaptureAuthorizationGuard(account?.UserId);
        // The panel is presented only if an account exists, the guard returns true and admission
        // is not false. From the tray, admission is null, and null != false is true, so only
        // account and guard decide. Settings are saved before placement and showing. The last
        // callback records presentation timing.
        await inputPresentationGate.PresentAfterAsync(
            () => input is not null && account.HasValue && authorizationGuard?.Invoke() == true && admittedAuthorization?.Invoke() != false,
            async () =>
            {
                if (settingsViewModel is not null) await settingsViewModel.SaveAsync(CancellationToken.None);
                ApplyInputPanelPlacement();
                ShowInputTranslationPanel();
            },
            () => PanelPresentationPerformanceReporter.Record(
                telemetry,
                cachedPageOpenedAt));
    }
}
