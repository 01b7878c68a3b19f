/*
 * Routes trigger events from the shortcut, select, input and keyboard listeners to hover lookup,
 * select-translate, input translation and area translation, and hands settings-derived values to
 * other components. OnShortcutLookupPressed runs a chain of suppression checks and records a
 * diagnostic decision for each outcome. When the main and select shortcuts are the same binding,
 * it tries select-translate first and falls back to a hover lookup. Admission is checked twice:
 * once by timestamp, and again by a validator captured before awaiting cancellation of prior
 * lookup owners. Changes to recording state refresh admission and re-register the select and input
 * hotkeys against the main shortcut.
 */
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Platform;
using QuavoLio.App.Settings;
using QuavoLio.App.Updates;
using QuavoLio.App.Overlay;
using QuavoLio.App.Presentation;
using QuavoLio.App.Onboarding;
using QuavoLio.App.InputTranslate;
using QuavoLio.Presentation;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Input;
using Windows.Win32;
using Windows.Win32.Foundation;
using System.Collections.Concurrent;
using WinPoint = Windows.Win32.Foundation.POINT;
using WinRect = Windows.Win32.Foundation.RECT;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.Capture;
using QuavoLio.Core.Input;
using QuavoLio.Core.Ocr;
using QuavoLio.Core.Pipeline;
using QuavoLio.Core.Hover;
using System.Threading.Channels;
using QuavoLio.App.Design;
using QuavoLio.App.Design.Components;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.App;

public partial class App : Application, IXamlMetadataProvider
{
    private void OnSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only these two property names matter; any other settings change leaves hotkey
        // registration untouched.
        if (args.PropertyName is nameof(ViewModels.SettingsViewModel.CurrentSelectShortcut) or nameof(ViewModels.SettingsViewModel.CurrentShortcut))
        {
            // The select binding is registered against the main trigger too,
            // so refresh it when either shortcut changes.
            var selectRegistered = selectHotkeyListener?.UpdateHotkey(settingsViewModel!.CurrentSelectShortcut, settingsViewModel.CurrentShortcut) ?? true;
            // With no select listener the fallback yields true, so the registration error flag is
            // cleared rather than set.
            settingsViewModel?.SetSelectShortcutRegistrationError(!selectRegistered);
        }
    }

    private void OnThemeSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ViewModels.SettingsViewModel.ThemePreference))
        {
            // Runs only for ThemePreference changes; the stored preference is resolved to an
            // element theme before the overlay applies it.
            overlay!.ApplyTheme(App.ResolveElementTheme(settingsViewModel!.ThemePreference));
        }
    }

    /// <summary>
    /// Returns the raw environment flag, not the high-contrast-adjusted value that
    /// ApplyAnimationPreference computes.
    /// </summary>
    private bool GetOverlayUseAnimations() => overlayEnvironment!.UseAnimations;

    private string GetTargetLanguage() => settingsViewModel!.TargetLanguage;

    /// <summary>
    /// Without a lookup coordinator this reports false, meaning nothing was closed.
    /// </summary>
    private Task<bool> RequestLookupCloseAsync(Guid generation, CancellationToken cancellationToken) =>
        lookupCoordinator?.RequestCloseAsync(generation, cancellationToken) ?? Task.FromResult(false);

    private string? GetSecondaryTargetLanguage()
    {
        var language = settingsViewModel?.SecondaryTargetLanguage;
        // The "none" setting is treated the same as an unset value, so callers see null in both
        // cases.
        if (language == null || language == "none")
        {
            return null;
        }
        return language;
    }

    /// <summary>
    /// Falls back to "en-US" when settings are missing or the value is null.
    /// </summary>
    private string GetEnglishPronunciation() => settingsViewModel?.EnglishPronunciation ?? "en-US";

    private async void OnShortcutLookupPressed(LookupTriggerRequest request)
    {
        // The first matching condition wins, so the order sets which rejection is recorded; with a
        // dialog open and lookup paused, DialogSuppressed is logged. Only shortcut requests get
        // the timestamp check, and a null admission never rejects because null compared with false
        // is not true.
        DiagnosticMilestoneKind? rejection =
            request.IsShortcut && shortcutAdmission?.AcceptsTimestamp(request.TriggerQpc, request.QpcFrequency) == false ? DiagnosticMilestoneKind.AdmissionRejected :
            HoverDialogPresenter.IsAnyOpen ? DiagnosticMilestoneKind.DialogSuppressed :
            settingsViewModel!.LookupPaused ? DiagnosticMilestoneKind.PauseSuppressed :
            inputTranslatePanel?.IsKey == true ? DiagnosticMilestoneKind.InputPanelSuppressed :
            shortcutRecordingGate?.IsTriggerSuppressed == true ? DiagnosticMilestoneKind.RecordingSuppressed :
            shortcutRegionSelectionCancellation != null ? DiagnosticMilestoneKind.RegionSelectionSuppressed :
            null;
        if (rejection is { } rejectionKind)
        {
            inputMonitor!.RecordShortcutDecision(rejectionKind, request);
            return;
        }
        // The validator is captured before any await so that it can later report whether admission
        // changed in the meantime; non-shortcut requests get null, which later counts as accepted.
        var shortcutCaptured = request.IsShortcut
            ? shortcutAdmission?.CaptureValidator()
            : null;
        // The "is var" patterns always match and only name the bindings; select-translate takes
        // priority only when kind, scan code and modifiers are all equal.
        if (settingsViewModel != null && selectTranslateCoordinator != null &&
            settingsViewModel.CurrentShortcut is var mainShortcut &&
            settingsViewModel.CurrentSelectShortcut is var selectShortcut &&
            mainShortcut.Kind == selectShortcut.Kind &&
            mainShortcut.ScanCode == selectShortcut.ScanCode &&
            mainShortcut.Modifiers == selectShortcut.Modifiers)
        {
            // Prior lookups are cancelled before the validator is invoked, so a trigger
            // invalidated during that wait is dropped rather than started.
            await CancelPriorLookupOwnersAsync();
            if (shortcutCaptured?.Invoke() == false)
            {
                inputMonitor!.RecordShortcutDecision(DiagnosticMilestoneKind.AdmissionRejected, request);
                return;
            }
            // The foreground window, process and DPI are read after the await, so they reflect the
            // state once prior owners are cancelled.
            var (foregroundHwnd, foregroundPid, foregroundDpi) = GlobalHotkeyListener.GetCurrentForegroundContext();
            // A false result does not return; control falls through to the hover lookup below,
            // where the validator is invoked again.
            if (await selectTranslateCoordinator.TriggerAsync(
                    foregroundHwnd,
                    foregroundPid,
                    request.PointerX,
                    request.PointerY,
                    foregroundDpi,
                    intentActive: false,
                    CancellationToken.None))
            {
                inputMonitor!.RecordShortcutDecision(DiagnosticMilestoneKind.HandoffPublished, request);
                return;
            }
        }
        // A null validator passes because null is not equal to false.
        if (shortcutCaptured?.Invoke() != false)
        {
            inputMonitor!.RecordShortcutDecision(DiagnosticMilestoneKind.HandoffPublished, request);
            await StartLookupAsync(request);
        }
        else
        {
            inputMonitor!.RecordShortcutDecision(DiagnosticMilestoneKind.AdmissionRejected, request);
        }
    }

    /// <summary>
    /// Checks a wider gate than the shortcut path, including hook restart eligibility and an active
    /// region capture, before starting select-translate with intentActive set.
    /// </summary>
    private async void SelectTranslateForegroundWorkerAsync(nint hwnd, uint pid, int x, int y, uint dpi)
    {
        DiagnoseSelectCopy(SelectCopyDiagnosticStage.SelectionPoll, SelectCopyDiagnosticOutcome.Attempted, SelectCopyDiagnosticReadOutcome.NotAttempted);
        if (selectTranslateCoordinator == null || settingsViewModel == null ||
            shortcutAdmission?.IsAllowed == false ||
            shortcutRecordingGate?.IsTriggerSuppressed == true ||
            availabilityCoordinator?.IsHookRestartEligible == false ||
            settingsViewModel.LookupPaused || inputTranslatePanel?.IsKey == true ||
            activeRegionSelectionCapture != null || shortcutRegionSelectionCancellation != null)
        {
            DiagnoseSelectCopy(SelectCopyDiagnosticStage.Admission, SelectCopyDiagnosticOutcome.Suppressed, SelectCopyDiagnosticReadOutcome.NotAttempted);
            return;
        }
        var captureSnapshot = shortcutAdmission?.CaptureValidator();
        await CancelPriorLookupOwnersAsync();
        if (captureSnapshot?.Invoke() == false) return;
        // The trigger task is discarded, so its result does not feed any diagnostic decision here.
        _ = selectTranslateCoordinator.TriggerAsync(hwnd, pid, x, y, dpi, intentActive: true, CancellationToken.None);
    }

    private async void OnInputTriggerPressed(LookupTriggerRequest request)
    {
        // Only the admission flag is consulted before toggling the input translation panel.
        if (shortcutAdmission?.IsAllowed == false) return;
        await ShowInputTranslationAsync(toggle: true);
    }

    private void OnKeyboardLookupPressed(LookupTriggerRequest request)
    {
        // Keyboard triggers are dropped on a rejected timestamp or while lookup is paused, before
        // the recording gate is considered.
        if (shortcutAdmission?.AcceptsTimestamp(request.TriggerQpc, request.QpcFrequency) == false ||
            settingsViewModel!.LookupPaused)
        {
            return;
        }
        // Area translation starts only when the region shortcut is a keyboard binding and
        // recording is not suppressing triggers.
        if (shortcutRecordingGate?.IsTriggerSuppressed != true &&
            settingsViewModel.CurrentRegionShortcut.Kind == ShortcutKind.Keyboard)
        {
            StartAreaTranslationAsync(toggle: true);
        }
    }

    private void OnShortcutRegionSelectionRequested(RegionSelectionGestureRequest request)
    {
        HandleRegionSelection(request, inputMonitor!);
    }

    private void OnShortcutRecordingChanged(bool recording)
    {
        // Admission is refreshed first so that triggers arriving during the rest of this method
        // see the new recording state.
        shortcutAdmission?.Refresh();
        if (recording)
        {
            // Pending input presentation is invalidated only when recording begins.
            inputPresentationGate.Invalidate();
        }
        selectHotkeyListener?.SetRecording(recording);
        inputHotkeyListener?.SetRecording(recording);
        // Hotkeys are re-registered only when recording ends, using the main shortcut as the
        // second argument, matching the settings-change handler above.
        if (!recording && selectHotkeyListener != null)
        {
            var registered = selectHotkeyListener.UpdateHotkey(settingsViewModel!.CurrentSelectShortcut, settingsViewModel.CurrentShortcut);
            settingsViewModel.SetSelectShortcutRegistrationError(!registered);
        }
        if (!recording && inputHotkeyListener != null)
        {
            // The error flag is the negation of the registration result.
            settingsViewModel!.SetInputShortcutRegistrationError(
                !inputHotkeyListener.UpdateHotkey(settingsViewModel.CurrentInputShortcut, settingsViewModel.CurrentShortcut));
        }
    }

    private ShortcutBinding GetMainShortcut() => settingsViewModel!.CurrentShortcut;

    private ShortcutBinding GetInputShortcut() => settingsViewModel!.CurrentInputShortcut;

    private ShortcutBinding GetRegionShortcut() => settingsViewModel!.CurrentRegionShortcut;

    private ShortcutBinding GetSelectShortcut() => settingsViewModel!.CurrentSelectShortcut;

    /// <summary>
    /// This handler and the other action handlers below ignore the cancellation token.
    /// </summary>
    private Task OnShowSettingsActionAsync(CancellationToken cancellationToken)
    {
        mainWindow.ShowSettings();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes immediately when no recovery coordinator exists.
    /// </summary>
    private Task OnRetryCaptureActionAsync(CancellationToken cancellationToken) =>
        recoveryCoordinator?.RetryCaptureAsync() ?? Task.CompletedTask;

    private Task OnRetryShortcutActionAsync(CancellationToken cancellationToken) =>
        recoveryCoordinator?.RetryShortcutAsync() ?? Task.CompletedTask;

    private Task OnLookupAtPointerActionAsync(CancellationToken cancellationToken)
    {
        inputMonitor!.RequestLookupAtCurrentPointer();
        return Task.CompletedTask;
    }

    private Task OnNetworkChangedActionAsync(CancellationToken cancellationToken)
    {
        networkRecoveryCoordinator?.NotifyNetworkChanged();
        return Task.CompletedTask;
    }

    private Task OnSignInActionAsync(CancellationToken cancellationToken)
    {
        ShowSurface(ProductSurface.Authentication);
        mainWindow.Show();
        return Task.CompletedTask;
    }

    private Task OnOpenProPurchaseActionAsync(CancellationToken cancellationToken) =>
        settingsViewModel?.OpenProPurchaseAsync(cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Each tick only asks the reminder to refresh; nothing happens if there is no reminder.
    /// </summary>
    private void OnReviewReminderTimerTick(DispatcherQueueTimer timer, object state)
    {
        reviewReminder?.Refresh();
    }

    private void ApplyAnimationPreference()
    {
        // High contrast turns animations off even when they are enabled, so UseAnimations true
        // with IsHighContrast true yields false for every view.
        var useAnimations = overlayEnvironment!.UseAnimations && !overlayEnvironment.IsHighContrast;
        mainWindow.UseAnimations = useAnimations;
        // Views that were never created are skipped and pick up the preference only when this runs
        // again.
        if (settingsView is not null)
        {
            settingsView.UseAnimations = useAnimations;
        }
        if (inputTranslatePanel != null)
        {
            inputTranslatePanel.View.UseAnimations = useAnimations;
        }
        if (vocabularyView is not null)
        {
            vocabularyView.UseAnimations = useAnimations;
        }
        if (reviewView is not null)
        {
            reviewView.UseAnimations = useAnimations;
        }
    }

    /// <summary>
    /// Any step other than Hover, Area or Select, including the default, gets the input shortcut
    /// label.
    /// </summary>
    private string GetOnboardingShortcutLabel(OnboardingStep step) => step switch
    {
        OnboardingStep.Hover => settingsViewModel!.CurrentShortcutLabel,
        OnboardingStep.Area => settingsViewModel!.CurrentRegionShortcutLabel,
        OnboardingStep.Select => settingsViewModel!.CurrentSelectShortcutLabel,
        _ => settingsViewModel!.CurrentInputShortcutLabel,
    };

    private string? GetAuthenticatedUserId()
    {
        // An unauthenticated session yields null even if a user object is present.
        if (!sessions.Session.IsAuthenticated)
        {
            return null;
        }
        return sessions.Session.User?.Id;
    }

    /// <summary>
    /// The pending flag is read with Volatile.Read so that a write from another thread is seen;
    /// recovery also requires a network interface to be available.
    /// </summary>
    private bool ShouldRecoverSession() =>
        Volatile.Read(ref sessionRecoveryPending) && System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
}
