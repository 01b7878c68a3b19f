/*
 * Holds the callback objects that App hands to its services. Each object carries captured state,
 * and its methods run later as delegates or event handlers. TranslationSuccessClosure keeps the
 * query, user and method of one translation. It reports success only if that query and user still
 * match the live session. StartupClosure keeps services created at startup but reads most
 * settings, sessions and coordinators from the owning App when each callback runs, so it sees
 * their current values. Its callbacks forward events to diagnostics, administrator compatibility,
 * hotkey listeners and the overlay view model. Several of them cache their handler delegates in
 * fields on first use.
 */
using QuavoLio.App.Audio;
using QuavoLio.App.Auth;
using QuavoLio.App.Backend;
using QuavoLio.App.Capture;
using QuavoLio.App.Collections;
using QuavoLio.App.Compatibility;
using QuavoLio.App.CrashPackaging;
using QuavoLio.App.Design;
using QuavoLio.App.Diagnostics;
using QuavoLio.App.Diagnostics.EtwTap;
using QuavoLio.App.DiagnosticsBundles;
using QuavoLio.App.Features;
using QuavoLio.App.Input;
using QuavoLio.App.InputTranslate;
using QuavoLio.App.Learning;
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Lifecycle.Locking;
using QuavoLio.App.Lookup;
using QuavoLio.App.Membership;
using QuavoLio.App.Onboarding;
using QuavoLio.App.Overlay;
using QuavoLio.App.Platform;
using QuavoLio.App.Settings;
using QuavoLio.App.Shell;
using QuavoLio.App.Tray;
using QuavoLio.App.Updates;
using QuavoLio.App.Windows;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Platform.Process;
using QuavoLio.Compatibility.Protocol;
using QuavoLio.Core.Analytics;
using QuavoLio.Core.Audio;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.Learning;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Membership;
using QuavoLio.Core.Recovery;
using QuavoLio.Core.Settings;
using QuavoLio.Core.Updates;
using QuavoLio.Core.Usage;
using QuavoLio.Lookup.Contracts.Localization;
using QuavoLio.Presentation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Diagnostics;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Popups;
using DiagnosticsSink = QuavoLio.Core.Diagnostics.IDiagnosticSink;

namespace QuavoLio.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private sealed partial class PanelShortcutClosure
    {
        /// <summary>
        /// The toggle flag picks the path: when it is set, ToggleFromShortcut decides whether the
        /// panel opens or closes. When it is clear, the panel is always presented.
        /// </summary>
        internal void Show()
        {
            // The early return keeps Present from running after a toggle.
            if (toggle)
            {
                panel.ToggleFromShortcut();
                return;
            }
            panel.Present();
        }
    }

    /// <summary>
    /// The fields are assigned before Record is passed on as a callback. Record compares them with
    /// live App state when the translation finishes.
    /// </summary>
    private sealed class TranslationSuccessClosure
    {
        public TranslationQueryScope query;
        public string userId;
        public App owner;
        public TranslationMethod method;

        internal void Record()
        {
            // Success is dropped in three cases: the query scope exists and is no longer current,
            // no user was captured, or the signed-in user differs by ordinal comparison. A null
            // query passes, because null == false is false. A missing session makes the comparison
            // fail. For example, a captured "abc" against a current "ABC" records nothing.
            if (query?.IsCurrent == false
                || userId == null
                || !StringComparer.Ordinal.Equals(userId, owner.sessions?.Session.User?.Id))
            {
                return;
            }

            // Journey analytics and the onboarding tutorial each get the method. Either one is
            // skipped when it is null.
            owner.journey?.TranslationSucceeded(method);
            owner.onboardingTutorial?.TranslationSucceeded(method);
        }
    }

    private sealed partial class StartupClosure
    {
        /// <summary>
        /// The service fields are filled once at startup. The app field gives live access to state
        /// that can change later, such as settings, sessions and coordinators.
        /// </summary>
        public App app;
        public UpdateHealthStore updateHealthStore;
        public string clientVersion;
        public UpdateChannel updateChannel;
        public JsonlDiagnosticLog localDiagnosticLog;
        public DiagnosticExportEvidenceStore exportEvidence;
        public CrashPackageStore crashPackageStore;
        public OnboardingTutorialStore tutorialStore;
        public AuthViewModel authViewModel;
        public LearningStore lookupLearningStore;
        public AdministratorCompatibilityCoordinator administratorCoordinator;
        public NativeInputMonitorController inputMonitor;
        public AppPresentationActions presentationActions;
        public LookupOverlayViewModel overlayViewModel;
        public WindowsAudioPlayer audio;
        public AdministratorCompatibilityController administratorCompatibility;
        public DiagnosticsSink diagnosticSink;
        public QuavoLioEventSource eventSource;
        public WindowsOverlayEnvironment overlayEnvironment;
        /// <summary>
        /// The main window handle is compared against foreground handles to detect selections
        /// inside the app itself.
        /// </summary>
        public nint mainHwnd;
        public LazyLookupPresentation overlay;
        public CompatibilityLookupBridge compatibilityBridge;
        public NativeInputMonitorController regionInputMonitor;
        /// <summary>
        /// These three delegates start null and are created on first use with ??=. Each later call
        /// reuses the same instance, so no new delegate is allocated per event.
        /// </summary>
        public DispatcherQueueHandler pronunciationStateHandler;
        public Action<long, LookupPresentationMilestone> milestoneHandler;
        public Func<PresentationCardSizeKind, (double Width, double Height)?> cardSizeReader;

        /// <summary>
        /// When the shell has not been created yet, there is nothing to quit, so this returns a
        /// completed task.
        /// </summary>
        internal Task QuitForQueuedUpdateAsync(System.Threading.CancellationToken cancellationToken) =>
            app.shell == null
                ? Task.CompletedTask
                : app.shell.QuitForQueuedUpdateAsync(cancellationToken);

        /// <summary>
        /// Only Healthy transitions are saved, stamped with this client version and channel. Other
        /// kinds are ignored here.
        /// </summary>
        internal void OnStartupHealthTransition(StartupHealthTransition transition)
        {
            if (transition.Kind == StartupHealthTransitionKind.Healthy)
            {
                updateHealthStore.MarkHealthy(
                    clientVersion,
                    updateChannel,
                    transition.LaunchId,
                    transition.TimestampUtc);
            }
        }

        internal async Task<IReadOnlyList<string>> FlushDiagnosticSourcesAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            // The flush is bounded to two seconds, so an export does not wait indefinitely on
            // pending log writes. The source list is read only after the flush.
            await localDiagnosticLog.FlushAsync(TimeSpan.FromSeconds(2), cancellationToken);
            return localDiagnosticLog.GetExplicitExportSources();
        }

        internal async Task<IReadOnlyList<string>> FlushExportSourcesAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            // Same flush-then-list sequence as FlushDiagnosticSourcesAsync, used for the export
            // path.
            await localDiagnosticLog.FlushAsync(TimeSpan.FromSeconds(2), cancellationToken);
            return localDiagnosticLog.GetExplicitExportSources();
        }

        internal async ValueTask<DiagnosticExportSnapshot> CaptureDiagnosticExportSnapshotAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            // Health comes from the reducer at the moment of capture. Subsystem states are copied
            // into an array, so later reducer changes do not alter the snapshot.
            var health = app.healthReducer.State;
            var display = DiagnosticDisplaySnapshot.Capture();
            var healthSnapshot = new DiagnosticHealthSnapshot(
                health.Kind,
                health.Action,
                app.healthReducer.SubsystemStates
                    .Select(value => new DiagnosticHealthSubsystemSnapshot(
                        value.Subsystem,
                        value.Status,
                        value.FailureCategory))
                    .ToArray());
            var diagnostics = exportEvidence.Snapshot();
            // Crash summaries are the only asynchronous part. They are read after the synchronous
            // pieces have been captured.
            var crashes = await crashPackageStore
                .ReadSanitizedSummariesAsync(cancellationToken);
            return new DiagnosticExportSnapshot(display, healthSnapshot, diagnostics, crashes);
        }

        internal void OnRegistrationAccepted()
        {
            // The flag is set on App before analytics and the tutorial store are told about the
            // registration.
            app.registrationJustAccepted = true;
            app.journey?.Record(
                new AnalyticsJourneyEvent.SignedUp());
            tutorialStore.RecordAcceptedRegistration();
        }

        internal string GetSecondaryTargetLanguage()
        {
            var value = app.settingsViewModel?.SecondaryTargetLanguage;
            // The string "none" and null both mean no secondary language and become null. For
            // example, "none" returns null and "fr" returns "fr".
            return value != null && value != "none" ? value : null;
        }

        internal LearningAuthorizationContext CaptureLearningAuthorization()
        {
            var sessions = app.sessions;
            // Returns null when the session coordinator is missing or the user id is null or
            // empty. Otherwise it pairs the id with a guard captured for that exact user.
            if (sessions is not { } coordinator)
            {
                return null;
            }

            var userId = coordinator.Session.User?.Id;
            return string.IsNullOrEmpty(userId)
                ? null
                : new LearningAuthorizationContext(
                    userId,
                    coordinator.CaptureAuthorizationGuard(userId));
        }

        internal ShellViewModel GetShell() => app.shell;

        internal void OnLaunchAtLoginChanged(
            AnalyticsLaunchAtLoginChange change) =>
            app.analyticsService?.LaunchAtLoginChanged(change);

        /// <summary>
        /// Unlike CaptureLearningAuthorization, this does no null check, so app.sessions must
        /// already exist.
        /// </summary>
        internal Func<bool> CaptureAuthorizationGuard() =>
            app.sessions.CaptureAuthorizationGuard(app.sessions.Session.User?.Id);

        internal void OnAuthViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Authentication is only re-recorded when the Mode property changes while the
            // authentication surface is showing.
            if (args.PropertyName == "Mode"
                && app.currentSurface == ProductSurface.Authentication)
            {
                app.RecordAuthShown(authViewModel.Mode);
            }
        }

        /// <summary>
        /// These learning getters dereference settingsViewModel directly, so they depend on
        /// settings being loaded before they are called.
        /// </summary>
        internal string GetTargetLanguage() => app.settingsViewModel.TargetLanguage;

        internal string GetLearningSecondaryTargetLanguage()
        {
            var value = app.settingsViewModel.SecondaryTargetLanguage;
            return value != null && value != "none" ? value : null;
        }

        internal string GetEnglishPronunciation() => app.settingsViewModel.EnglishPronunciation;

        internal bool GetAutoplayPronunciation() => app.settingsViewModel.AutoplayPronunciation;

        internal MembershipStatusContext? GetMembershipContext() =>
            app.membershipStatusStore?.CurrentContext();

        internal void OnSelectionTranslationCompleted()
        {
            // The learning summary is refreshed only while the ambient query scope is still
            // current. The returned task is not awaited.
            if (TranslationQueryScope.Current?.IsCurrent == true)
            {
                app.learningStore?.RefreshSummaryAsync(System.Threading.CancellationToken.None);
            }
        }

        internal Task OpenProPurchaseAsync(System.Threading.CancellationToken cancellationToken) =>
            app.settingsViewModel.OpenProPurchaseAsync(cancellationToken);

        internal void RecordSelectionTranslationSucceeded() => app.RecordTranslationSucceeded(TranslationMethod.Selection);

        internal IDisposable BeginSelectionTranslationQuery() => app.BeginTranslationQuery(TranslationMethod.Selection);

        internal async Task<bool> EnrollLookupAsync(
            Guid lookupId,
            TranslationEntry entry,
            System.Threading.CancellationToken cancellationToken)
        {
            // The guard comes from the input-translate coordinator for this lookup. Without that
            // coordinator the guard always returns false.
            var authorization = app.inputTranslateCoordinator?
                .CaptureLookupAuthorizationGuard(lookupId)
                ?? (() => false);
            // A null lookup language is passed as an empty string. The guard and lookup id are
            // passed by name.
            var result = await lookupLearningStore.EnrollAsync(
                entry.Headword,
                entry.LookupLang ?? string.Empty,
                entry.PartOfSpeech,
                entry.Meaning,
                entry.Phonetic,
                entry.Sentence,
                entry.SentenceTranslation,
                cancellationToken,
                guard: authorization,
                lookupId: lookupId);
            // Only the status string "enrolled" counts as success. Every other status returns
            // false.
            return result.Status == "enrolled";
        }

        internal LookupCoordinator GetLookupCoordinator() => app.lookupCoordinator;

        internal async ValueTask OpenMembershipPurchaseAsync(System.Threading.CancellationToken cancellationToken)
        {
            // A membership refresh is requested first. The Pro purchase link then opens in the
            // current app language.
            app.membershipStatusStore?.RequestRefresh();
            await LaunchMembershipPurchaseAsync(
                MembershipPurchaseLink.UrlFor(
                    AppLanguageRuntime.Language,
                    MembershipPurchaseLink.Tier.Pro),
                cancellationToken);
        }

        internal AdministratorRecoveryKind GetAdministratorRecoveryKind()
        {
            // RetryRequired is checked first, so it always maps to RestartNormally. Otherwise
            // IncreaseCoverage is offered only when toggling is allowed and the state is not
            // already Enabled. All other cases return None.
            var status = administratorCoordinator.CurrentStatus;
            if (status.State == AdministratorCompatibilityState.RetryRequired)
            {
                return AdministratorRecoveryKind.RestartNormally;
            }

            if (administratorCoordinator.CanToggleAdministratorCompatibility
                && status.State != AdministratorCompatibilityState.Enabled)
            {
                return AdministratorRecoveryKind.IncreaseCoverage;
            }

            return AdministratorRecoveryKind.None;
        }

        internal async ValueTask RecoverAdministratorCompatibilityAsync(Guid generation, System.Threading.CancellationToken cancellationToken)
        {
            var status = administratorCoordinator.CurrentStatus;
            // RetryRequired leads to a repair, and any other state leads to an enable attempt.
            var result = status.State == AdministratorCompatibilityState.RetryRequired
                ? await administratorCoordinator.RepairAsync(cancellationToken)
                : await administratorCoordinator.EnableAsync(cancellationToken);
            // Only an Enabled result closes the current lookup and then requests a new lookup at
            // the pointer. Closing is awaited first, so the new request does not overlap the old
            // overlay.
            if (result.State == AdministratorCompatibilityState.Enabled)
            {
                var coordinator = app.lookupCoordinator;
                if (coordinator != null)
                {
                    await coordinator.CloseAsync(cancellationToken);
                }

                inputMonitor?.RequestLookupAtCurrentPointer();
            }
        }

        /// <summary>
        /// Returns null when the presentation actions have no enrollment recorded for this
        /// generation.
        /// </summary>
        internal LookupEnrollmentPresentationState? GetLookupEnrollment(Guid generation) =>
            presentationActions.TryGetLookupEnrollment(generation, out var lookupId, out var snapshot)
                ? CreateEnrollmentPresentationState(lookupId, snapshot)
                : null;

        internal void RefreshLookupEnrollment(Guid lookupId)
        {
            // The lookup id and this closure travel in a LookupEnrollmentRefresh object, whose
            // Refresh runs later on the UI dispatcher. The TryEnqueue result is ignored.
            var refresh = new LookupEnrollmentRefresh();
            refresh.owner = this;
            refresh.lookupId = lookupId;
            app.uiDispatcher.TryEnqueue(refresh.Refresh);
        }

        /// <summary>
        /// The playback event is marshaled to the UI dispatcher before the view model is touched.
        /// The handler delegate is cached on first use.
        /// </summary>
        internal void OnAudioPlaybackStateChanged(object sender, System.EventArgs args) =>
            app.uiDispatcher.TryEnqueue(pronunciationStateHandler ??= UpdatePronunciationPlaying);

        /// <summary>
        /// The flag is true only for Playing. Paused, stopped and any other state set it to false.
        /// </summary>
        internal void UpdatePronunciationPlaying() =>
            overlayViewModel.IsPronunciationPlaying = audio.PlaybackState == AudioPlaybackState.Playing;

        internal void OnSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // The handler branches on the property name. Unlisted properties are ignored.
            if (args.PropertyName == "AutoplayPronunciation")
            {
                overlayViewModel.AutoplayPronunciation = app.settingsViewModel.AutoplayPronunciation;
            }
            else if (args.PropertyName == "EnglishPronunciation")
            {
                // A pronunciation change clears autoplay state and notifies every pronunciation
                // consumer that exists. The null-conditional calls skip absent ones.
                overlayViewModel.InvalidateAutoplay();
                app.lookupCoordinator?.OnEnglishPronunciationChanged();
                app.selectTranslateCoordinator?.InvalidatePronunciation();
                app.inputTranslateCoordinator?.EnglishPronunciationChanged();
                app.learningPronunciationSession?.EnglishPronunciationChanged();
            }
            else if (args.PropertyName == "ThemePreference")
            {
                app.inputTranslatePanel?.ApplyTheme(ResolveElementTheme(app.settingsViewModel.ThemePreference));
            }
            else if (args.PropertyName == "LookupPaused"
                     && app.settingsViewModel.LookupPaused)
            {
                // The presentation gate is invalidated first, so nothing pending can present. Then
                // the prior lookup owners and the selection translation are cancelled without
                // awaiting.
                app.inputPresentationGate.Invalidate();
                _ = app.CancelPriorLookupOwnersAsync();
                if (app.selectTranslateCoordinator != null)
                {
                    _ = app.selectTranslateCoordinator.CancelCurrentAsync(System.Threading.CancellationToken.None);
                }
            }
        }

        internal bool IsShortcutSuppressed()
        {
            // Shortcuts are suppressed while any hover dialog is open or the recording gate says
            // so. A missing gate counts as not suppressed.
            return HoverDialogPresenter.IsAnyOpen
                || (app.shortcutRecordingGate?.IsTriggerSuppressed ?? false);
        }

        internal void OnShortcutTargetChanged(uint processId, nint window)
        {
            inputMonitor.SetShortcutTarget(window);
            _ = administratorCompatibility.UpdateShortcutTargetAsync(
                window, System.Threading.CancellationToken.None);
            // A process id of uint.MaxValue suspends both hotkey listeners, and any other id
            // resumes them.
            var shouldSuspend = processId == uint.MaxValue;
            var selectListener = app.selectHotkeyListener;
            // A listener is touched only when its suspended state differs from the wanted one. A
            // false result from SetSuspended sets the matching registration error.
            if (selectListener != null && selectListener.IsSuspended != shouldSuspend)
            {
                app.settingsViewModel.SetSelectShortcutRegistrationError(
                    !selectListener.SetSuspended(shouldSuspend));
            }

            var inputListener = app.inputHotkeyListener;
            if (inputListener != null && inputListener.IsSuspended != shouldSuspend)
            {
                app.settingsViewModel.SetInputShortcutRegistrationError(
                    !inputListener.SetSuspended(shouldSuspend));
            }
        }

        /// <summary>
        /// Without settings, the validated default binding is used. The next getter does the same
        /// for the region shortcut.
        /// </summary>
        internal ShortcutBinding GetLookupShortcut() =>
            app.settingsViewModel?.CurrentShortcut ?? ShortcutBinding.ValidatedDefault;

        internal ShortcutBinding GetRegionShortcut() =>
            app.settingsViewModel?.CurrentRegionShortcut ?? ShortcutBinding.ValidatedRegionDefault;

        /// <summary>
        /// The overlay state is forwarded without awaiting, and may be null.
        /// </summary>
        internal void OnOverlayStateChanged(RuntimeOverlayState? overlayState) =>
            _ = administratorCompatibility.UpdateOverlayAsync(
                overlayState, System.Threading.CancellationToken.None);

        internal void RequestOverlayClose(long generation) => inputMonitor.RequestOverlayClose(generation);

        internal Task UpdateCompatibilityShortcutsAsync(
            ShortcutBinding lookupShortcut,
            ShortcutBinding regionShortcut) =>
            administratorCompatibility.UpdateShortcutsAsync(
                lookupShortcut,
                regionShortcut,
                System.Threading.CancellationToken.None);

        /// <summary>
        /// The presenter never takes focus when ready. The milestone and card-size delegates are
        /// cached, so every presenter shares one instance of each.
        /// </summary>
        internal ILookupPresentation CreateLookupPresentation() =>
            new LookupOverlayPresenter(
                app.uiDispatcher,
                overlayViewModel,
                takeFocusOnReady: false,
                overlayInteraction: inputMonitor,
                onMilestone: milestoneHandler ??= OnPresentationMilestone,
                dpiPublisher: app.lifecycleMonitor,
                commitEnvironment: overlayEnvironment,
                readCardSize: cardSizeReader ??= ReadCardSize,
                saveCardSize: app.SaveCardSizeAsync);

        internal void OnPresentationMilestone(long generation, LookupPresentationMilestone milestone)
        {
            // Only the three known milestones map to diagnostic kinds. Any other value throws
            // ArgumentOutOfRangeException.
            var diagnosticMilestone = milestone switch
            {
                LookupPresentationMilestone.NativeReady
                    => DiagnosticMilestoneKind.OverlayNativeReady,
                LookupPresentationMilestone.RenderReady
                    => DiagnosticMilestoneKind.OverlayRenderReady,
                LookupPresentationMilestone.Visible
                    => DiagnosticMilestoneKind.OverlayVisible,
                _ => throw new ArgumentOutOfRangeException(nameof(milestone)),
            };
            // Both the raw Stopwatch timestamp and its frequency are written, so readers can
            // convert ticks to time.
            diagnosticSink.Write(new MilestoneDiagnostic(
                DateTimeOffset.UtcNow,
                DiagnosticSeverity.Info,
                eventSource.LaunchId,
                eventSource.SessionId,
                diagnosticMilestone,
                generation,
                Stopwatch.GetTimestamp(),
                Stopwatch.Frequency,
                0,
                DiagnosticMilestoneSubsystem.Presentation,
                DiagnosticMilestoneOutcome.Observed));
        }

        internal (double Width, double Height)? ReadCardSize(
            PresentationCardSizeKind kind) => app.ReadCardSize(kind);

        /// <summary>
        /// Shapes the state through TranslationQueryPresentation using the shared presentation
        /// actions.
        /// </summary>
        internal LookupPresentationState PreparePresentationState(LookupPresentationState state) =>
            TranslationQueryPresentation.Prepare(state, presentationActions);

        internal IDisposable BeginClipboardTranslationQuery() => app.BeginTranslationQuery(TranslationMethod.Clipboard);

        internal void RecordClipboardTranslationSucceeded() => app.RecordTranslationSucceeded(TranslationMethod.Clipboard);

        /// <summary>
        /// The read outcome defaults to NotApplicable for stages that do not read a string.
        /// </summary>
        internal void WriteSelectCopyDiagnostic(
            SelectCopyDiagnosticStage stage,
            SelectCopyDiagnosticOutcome outcome,
            SelectCopyDiagnosticReadOutcome readOutcome = SelectCopyDiagnosticReadOutcome.NotApplicable)
        {
            diagnosticSink.Write(new SelectCopyDiagnostic(
                DateTimeOffset.UtcNow,
                DiagnosticSeverity.Info,
                eventSource.LaunchId,
                eventSource.SessionId,
                stage,
                outcome,
                readOutcome));
        }

        internal string GetSelectSecondaryTargetLanguage()
        {
            var value = app.settingsViewModel?.SecondaryTargetLanguage;
            return value != null && value != "none" ? value : null;
        }

        internal nint GetMainWindowHandle() => mainHwnd;

        internal bool IsAgentOwner() => administratorCompatibility.IsAgentOwner;

        internal void OnSelectCopyPosted(SelectCopyPostResult result)
        {
            // KeystrokesDelivered and LocalSucceeded both count as delivery. They give the
            // delivered stage with Succeeded, and every other result gives the failure stage with
            // Failed.
            var keystrokeDelivered = result is SelectCopyPostResult.KeystrokesDelivered
                or SelectCopyPostResult.LocalSucceeded;
            WriteSelectCopyDiagnostic(
                keystrokeDelivered
                    ? SelectCopyDiagnosticStage.KeystrokesDelivered
                    : SelectCopyDiagnosticStage.KeystrokeDeliveryFailed,
                result == SelectCopyPostResult.KeystrokesDelivered
                        || result == SelectCopyPostResult.LocalSucceeded
                    ? SelectCopyDiagnosticOutcome.Succeeded
                    : SelectCopyDiagnosticOutcome.Failed);
        }

        /// <summary>
        /// Short-circuit evaluation means the main window is asked about selected text only when
        /// the handle is the main window's.
        /// </summary>
        internal bool CanTranslateOwnWindowSelection(nint hwnd) => hwnd == mainHwnd && app.mainWindow.CanTranslateSelectedText();

        /// <summary>
        /// A null failure reason means success. Unlisted reasons fall back to Failed. The
        /// string-read outcome comes from the result's diagnostics.
        /// </summary>
        internal void OnSelectCopyCompleted(SelectCopyTransactionResult result) =>
            WriteSelectCopyDiagnostic(
                SelectCopyDiagnosticStage.ExpectedSequenceResolved,
                result.FailureReason switch
                {
                    null => SelectCopyDiagnosticOutcome.Succeeded,
                    SelectCopyFailureReason.Cancelled => SelectCopyDiagnosticOutcome.Cancelled,
                    SelectCopyFailureReason.InvalidTarget => SelectCopyDiagnosticOutcome.InvalidTarget,
                    SelectCopyFailureReason.EventAccessDenied => SelectCopyDiagnosticOutcome.EventAccessDenied,
                    SelectCopyFailureReason.EventConstructionFailed
                        => SelectCopyDiagnosticOutcome.EventConstructionFailed,
                    SelectCopyFailureReason.NoStableText => SelectCopyDiagnosticOutcome.NoStableText,
                    SelectCopyFailureReason.PayloadTooLarge => SelectCopyDiagnosticOutcome.PayloadTooLarge,
                    _ => SelectCopyDiagnosticOutcome.Failed,
                },
                result.Diagnostics.StringReadOutcome);

        /// <summary>
        /// Region getters tolerate missing settings by using fixed defaults: "zh-Hans" here and
        /// "en-US" for pronunciation.
        /// </summary>
        internal string GetRegionTargetLanguage() => app.settingsViewModel?.TargetLanguage ?? "zh-Hans";

        internal string GetRegionSecondaryTargetLanguage()
        {
            var value = app.settingsViewModel?.SecondaryTargetLanguage;
            return value != null && value != "none" ? value : null;
        }

        internal string GetRegionEnglishPronunciation() => app.settingsViewModel?.EnglishPronunciation ?? "en-US";

        internal void OnRegionTranslationCompleted()
        {
            // Unlike the selection path, region completion also records the success here, and only
            // for a still-current query.
            if (TranslationQueryScope.Current?.IsCurrent == true)
            {
                app.learningStore?.RefreshSummaryAsync(System.Threading.CancellationToken.None);
                app.RecordTranslationSucceeded(TranslationMethod.Region);
            }
        }

        internal IDisposable BeginRegionTranslationQuery() => app.BeginTranslationQuery(TranslationMethod.Region);

        internal bool ApplySelectShortcut(ShortcutBinding shortcut)
        {
            // UpdateHotkey receives the new binding together with the currently saved one. The
            // registration error flag is set to the inverse of the result.
            var applied = app.selectHotkeyListener.UpdateHotkey(
                shortcut,
                app.settingsViewModel.CurrentShortcut);
            app.settingsViewModel.SetSelectShortcutRegistrationError(!applied);
            return applied;
        }

        internal bool ApplyInputShortcut(ShortcutBinding shortcut)
        {
            var applied = app.inputHotkeyListener.UpdateHotkey(
                shortcut,
                app.settingsViewModel.CurrentShortcut);
            // The input shortcut's error flag mirrors the result in the same way, and the result
            // is returned to the caller.
            app.settingsViewModel.SetInputShortcutRegistrationError(!applied);
            return applied;
        }
    }
}
