/*
 * Shuts the application down on exit and handles several runtime input and enrollment callbacks.
 * PerformExitShutdownAsync stops timers, detaches the App's event handlers and disposes or clears
 * each owned service, awaiting the ones that dispose asynchronously, and ends by releasing the
 * single-instance hold. SynchronizeLookupEnrollment copies a lookup's saved, pending and failure
 * state from the lookup learning store into the overlay and into the input-translate coordinator.
 * HandleShortcutTrigger filters keyboard shortcut triggers before starting an area translation.
 * HandleRegionGesture converts runtime gesture phases into region-selection requests that carry
 * the input monitor as their source.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using QuavoLio.App.Accessibility;
using QuavoLio.App.Analytics;
using QuavoLio.App.Analytics.Diagnostics;
using QuavoLio.App.Auth;
using QuavoLio.App.Cloud;
using QuavoLio.App.Cloud.Jobs;
using QuavoLio.App.Compatibility;
using QuavoLio.App.Design;
using QuavoLio.App.Diagnostics;
using QuavoLio.App.Dictionary;
using QuavoLio.App.Home;
using QuavoLio.App.InputTranslate;
using QuavoLio.App.Learning;
using QuavoLio.App.Learning.Cloud;
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Lookup;
using QuavoLio.App.Onboarding;
using QuavoLio.App.Overlay;
using QuavoLio.App.Personal.Cdn;
using QuavoLio.App.Platform;
using QuavoLio.App.Premium;
using QuavoLio.App.Review;
using QuavoLio.App.Selection;
using QuavoLio.App.Settings;
using QuavoLio.App.Theming;
using QuavoLio.App.Update;
using QuavoLio.App.Support;
using WindowState = QuavoLio.App.Design.WindowState;
using QuavoLio.Compatibility.Protocol;
using QuavoLio.Presentation.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using AppBrush = Microsoft.UI.Xaml.Media.Brush;
using Windows.Media.SpeechSynthesis;
using WinRT.Interop;
using QuavoLio.Core.Zhuyin;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.Input;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Migration;
using QuavoLio.Core.Paragraph;
using QuavoLio.Core.Recovery;
using QuavoLio.Core.Response.History;
using QuavoLio.Core.Storage.Personal;
using QuavoLio.Core.Terms;
using QuavoLio.Core.Updates;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Backup;
using QuavoLio.Core.SelectTranslate;
using static QuavoLio.App.Platform.ShortcutRegionSelection;

namespace QuavoLio.App;

public partial class App : Application
{
    private async ValueTask PerformExitShutdownAsync()
    {
        // The presentation gate and the reminder timer are stopped first, so nothing scheduled
        // fires while the services they touch are being torn down.
        inputPresentationGate.Stop();
        reviewReminderTimer?.Stop();
        reviewReminderTimer = null;
        if (reviewReminder is not null)
        {
            reviewReminder.Changed -= UpdateReviewReminderPresentation;
        }
        reviewReminder = null;
        if (learningStore is not null)
        {
            learningStore.Changed -= OnReminderLearningChanged;
        }
        lookupLearningStore.LookupEnrollmentChanged -= HandleLookupEnrollmentChanged;
        if (settingsViewModel is not null)
        {
            settingsViewModel.PropertyChanged -= OnReminderSettingsChanged;
        }
        if (settingsViewModel is not null)
        {
            settingsViewModel.PropertyChanged -= OnAnalyticsSettingsChanged;
        }
        if (mainWindow is not null)
        {
            mainWindow.Activated -= OnMainWindowActivated;
        }
        if (membershipStatusStore is not null)
        {
            membershipStatusStore.Changed -= OnAnalyticsMembershipChanged;
        }
        if (onboardingTutorial is not null)
        {
            onboardingTutorial.OnEvent -= OnTutorialEvent;
        }
        // For most publishers, handlers are removed before the publisher is disposed and its field
        // is cleared, so anything raised during that disposal no longer reaches the App.
        journey = null;
        ReviewViewModel? reviewModel = reviewView?.ViewModel;
        if (reviewModel is not null)
        {
            reviewModel.PropertyChanged -= OnReminderReviewChanged;
            reviewModel.RoundCompleted -= OnReviewRoundCompleted;
        }
        // Interlocked.Exchange reads and clears the field in one step, so the home view model is
        // disposed at most once even if another path reads homeViewModel at the same time.
        HomeViewModel? home = Interlocked.Exchange(ref homeViewModel, null);
        home?.Dispose();
        if (home is not null)
        {
            home.AreaTranslationRequested -= OnAreaTranslationRequested;
        }
        homeView = null;
        if (sessions is not null)
        {
            sessions.SessionChanged -= OnSessionChanged;
        }
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        networkRecoveryCoordinator?.Dispose();
        networkRecoveryCoordinator = null;
        if (routingEnvironment is not null)
        {
            routingEnvironment.Changed -= OnRoutingEnvironmentChanged;
            routingEnvironment.ProxySettingsChanged -= OnProxySettingsChanged;
            routingEnvironment.WifiNetworkChanged -= OnWifiNetworkChanged;
            routingEnvironment.Dispose();
            routingEnvironment = null;
        }
        if (networkTransport is not null)
        {
            networkTransport.ModeChanged -= OnNetworkConnectionModeChanged;
        }
        if (lifecycleMonitor is not null)
        {
            lifecycleMonitor.EventReceived -= OnRoutingLifecycleEvent;
        }
        if (networkRouter is not null)
        {
            await networkRouter.DisposeAsync();
            networkRouter = null;
        }
        tray.CommandInvoked -= OnTrayCommand;
        tray.MenuRequested -= OnTrayMenuRequested;
        if (trayMenuWindow is not null)
        {
            trayMenuWindow.CommandInvoked -= OnTrayCommand;
            trayMenuWindow.Dispose();
            trayMenuWindow = null;
        }
        // lifecycleMonitor is still set at this point because it is only disposed and cleared
        // further down, so the recovery coordinator's Enqueue handler can still be detached from
        // it here.
        if (recoveryCoordinator is not null)
        {
            if (lifecycleMonitor is not null)
            {
                lifecycleMonitor.EventReceived -= recoveryCoordinator.Enqueue;
            }
            await recoveryCoordinator.DisposeAsync();
            recoveryCoordinator = null;
        }
        settingsHealth?.Dispose();
        settingsHealth = null;
        healthReducer?.Dispose();
        healthReducer = null;
        lifecycleMonitor?.Dispose();
        lifecycleMonitor = null;
        trayStartupSynchronizer?.Dispose();
        trayStartupSynchronizer = null;
        // updateViewModel is cleared only inside this branch, so it keeps its value when no update
        // coordinator was ever created.
        if (updateCoordinator is not null)
        {
            await updateCoordinator.DisposeAsync();
            updateCoordinator = null;
            updateViewModel = null;
        }
        if (membershipStatusStore is not null)
        {
            await membershipStatusStore.DisposeAsync();
            membershipStatusStore = null;
        }
        accessibility?.Dispose();
        accessibleResultSource?.Dispose();
        closeToTrayNotification?.Dispose();
        await administratorCoordinator.DisposeAsync();
        await administratorCompatibility.DisposeAsync();
        compatibilityBridge.Dispose();
        // The modal-state handler is static and outlives the App, so it must be detached before
        // shortcutAdmission is disposed.
        HoverDialogPresenter.ModalStateChanged -= shortcutAdmission.Refresh;
        shortcutAdmission.Dispose();
        inputMonitor.Dispose();
        regionInputMonitor.Dispose();
        // Each pending region capture is cancelled before its token source or capture is disposed,
        // so any work still waiting on it sees a cancellation.
        shortcutRegionSelectionCancellation?.Cancel();
        shortcutRegionSelectionCancellation?.Dispose();
        shortcutRegionSelectionCancellation = null;
        activeRegionSelectionCapture?.Cancel();
        activeRegionSelectionCapture?.Dispose();
        activeRegionSelectionCapture = null;
        CancelAndReleaseCapture(ref areaTranslationCaptureCancellation);
        regionSelectionController?.Dispose();
        regionSelectionController = null;
        if (lookupCoordinator is not null)
        {
            lookupCoordinator.StateChanged -= OnLookupStateChanged;
        }
        overlay.Dispose();
        presentationActions.Dispose();
        paragraphTranslationCoordinator = null;
        inputHotkeyListener?.Dispose();
        inputHotkeyListener = null;
        inputTranslatePanel?.Dispose();
        inputTranslatePanel = null;
        inputTranslateCoordinator?.Dispose();
        inputTranslateCoordinator = null;
        inputTranslateModel = null;
        if (onboardingTutorial is not null)
        {
            onboardingTutorial.Changed -= OnTutorialChanged;
        }
        onboardingView?.Dispose();
        onboardingView = null;
        if (onboardingPro is not null)
        {
            onboardingPro.Changed -= OnTutorialChanged;
        }
        onboardingProView?.Dispose();
        onboardingProView = null;
        onboardingPro?.Dispose();
        onboardingPro = null;
        onboardingTutorial?.Dispose();
        onboardingTutorial = null;
        selectHotkeyListener?.Dispose();
        selectHotkeyListener = null;
        selectTranslateCoordinator = null;
        overlayEnvironment.Dispose();
        learningPronunciationSession?.Dispose();
        learningPronunciationSession = null;
        audio.Dispose();
        if (diagnosticsUploader is not null)
        {
            await diagnosticsUploader.DisposeAsync();
            diagnosticsUploader = null;
        }
        if (analyticsService is not null)
        {
            await analyticsService.DisposeAsync();
            analyticsService = null;
        }
        // The HTTP clients are disposed before networkTransport, whose ModeChanged handler was
        // already detached near the top of this method.
        learningHttpClient?.Dispose();
        learningHttpClient = null;
        httpClient?.Dispose();
        if (networkTransport is not null)
        {
            await networkTransport.DisposeAsync();
            networkTransport = null;
        }
        crashDumpService?.Dispose();
        crashDumpService = null;
        // Releasing the single-instance hold comes last, after every service has been released.
        DisposeSingleInstance();
    }

    private void SynchronizeLookupEnrollment(Guid lookupId)
    {
        // Enrollment state is synchronized only when the active learning store is the lookup
        // learning store itself; with any other store the method does nothing.
        if (!ReferenceEquals(learningStore, lookupLearningStore))
        {
            return;
        }
        // The overlay is updated only when the lookup maps to a generation and that generation's
        // enrollment still names this lookup, so a generation now showing a different lookup is
        // left unchanged.
        if (presentationActions.TryGetLookupGeneration(lookupId, out Guid generation)
            && presentationActions.TryGetLookupEnrollment(generation, out Guid enrolledLookupId, out LookupEnrollmentSnapshot enrollment)
            && enrolledLookupId == lookupId)
        {
            overlayViewModel.SynchronizeEnrollment(generation, CreateOverlayEnrollment(lookupId, enrollment));
        }
        // Copying the field into a local keeps the checks and the call below on the same
        // coordinator even if the field is replaced meanwhile.
        InputTranslateCoordinator? coordinator = inputTranslateCoordinator;
        // The coordinator is updated only while it still shows this lookup and its authorization
        // guard returns true; a null guard or a false result stops here.
        if (coordinator is null
            || coordinator.LookupId != lookupId
            || coordinator.CaptureLookupAuthorizationGuard(lookupId)?.Invoke() != true)
        {
            return;
        }
        LookupEnrollmentSnapshot snapshot = lookupLearningStore.GetLookupEnrollment(lookupId);
        // Only Skipped and Failed have an input state; any other value, including no failure at
        // all, becomes null.
        InputEnrollmentState? failureState = snapshot.Failure switch
        {
            WordEnrollmentFailure.Skipped => InputEnrollmentState.Skipped,
            WordEnrollmentFailure.Failed => InputEnrollmentState.Failed,
            _ => null,
        };
        // A pending save is reported only when no failure has been recorded. For example,
        // IsPending true with Failure Skipped is sent as not pending with state Skipped.
        coordinator.SynchronizeEnrollment(
            lookupId,
            snapshot.IsSaved,
            snapshot.IsPending && !snapshot.Failure.HasValue,
            failureState,
            snapshot.FailureKind);
    }

    private void HandleShortcutTrigger(RuntimeTriggerSnapshot trigger)
    {
        // The trigger's QPC tick count and frequency go to the admission check. With no
        // shortcutAdmission the trigger is admitted, and while lookup is paused it is dropped.
        if (!(shortcutAdmission?.AcceptsTimestamp(trigger.TriggerQpc, trigger.QpcFrequency) ?? true)
            || settingsViewModel.LookupPaused)
        {
            return;
        }
        // A null recording gate counts as not suppressed. Only a keyboard region shortcut starts
        // an area translation from this path.
        if (shortcutRecordingGate?.IsTriggerSuppressed != true
            && settingsViewModel.CurrentRegionShortcut.Kind == ShortcutKind.Keyboard)
        {
            StartAreaTranslationAsync(true);
        }
    }

    private void HandleRegionGesture(RuntimeRegionGesture gesture)
    {
        // Every runtime phase without a listed match is treated as Armed.
        RegionSelectionGesturePhase phase = gesture.Phase switch
        {
            RuntimeRegionPhase.Pressed => RegionSelectionGesturePhase.Pressed,
            RuntimeRegionPhase.Began => RegionSelectionGesturePhase.Began,
            RuntimeRegionPhase.Changed => RegionSelectionGesturePhase.Changed,
            RuntimeRegionPhase.Completed => RegionSelectionGesturePhase.Completed,
            RuntimeRegionPhase.Cancelled => RegionSelectionGesturePhase.Cancelled,
            _ => RegionSelectionGesturePhase.Armed,
        };
        // The input monitor goes with the request as the source of the gesture.
        HandleRegionSelection(
            new RegionSelectionGestureRequest(
                phase,
                gesture.StartX,
                gesture.StartY,
                gesture.CurrentX,
                gesture.CurrentY,
                gesture.TimestampMs),
            inputMonitor);
    }
}
