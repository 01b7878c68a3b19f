/*
 * Event handlers for the partial App class, bridging tray, network, session, analytics and
 * review-reminder events onto the WinUI dispatcher thread. Handlers raised elsewhere are
 * marshalled through uiDispatcher.TryEnqueue, DispatchToUi or DispatchToUiAsync, then act on
 * shared fields such as mainWindow, lookupCoordinator, networkRouter, sessions and learningStore,
 * most of which may be null and are reached with null-conditional access. A session change runs a
 * reset path: cancel capture and lookup owners, close coordinators, finish first-device setup,
 * then reload learning data, with a SessionTransition check after each await so a newer session
 * stops older work. Network events reset the transport and notify a recovery coordinator, whose
 * attempts run on the UI thread and report a bool result. Translation queries are wrapped in
 * TranslationQueryScope objects that capture the account context and an authorization guard when
 * they start.
 */
using System.Net.NetworkInformation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using QuavoLio.Compatibility.Platform;
using QuavoLio.App.Activation;
using QuavoLio.App.Analytics;
using QuavoLio.App.Auth;
using QuavoLio.App.Design;
using QuavoLio.App.Home;
using QuavoLio.App.Help;
using QuavoLio.App.Integrations;
using QuavoLio.App.Learning;
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Lookup;
using QuavoLio.App.Membership;
using QuavoLio.App.Onboarding;
using QuavoLio.Core.Analytics;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Learning;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Networking.Routing;
using QuavoLio.Core.Settings;
using QuavoLio.App.Paragraph;
using QuavoLio.App.Settings;
using QuavoLio.App.Shell;
using QuavoLio.App.Startup;
using QuavoLio.App.Capture;
using QuavoLio.App.OcrTranslate;
using QuavoLio.App.ContextTranslate;
using QuavoLio.App.Tutorial;
using QuavoLio.Lookup.Contracts;
using QuavoLio.Lookup.Contracts.Localization;
using QuavoLio.Presentation.Capture;
using QuavoLio.Presentation.Cards;
using QuavoLio.Presentation.Lookup;
using QuavoLio.Presentation.Windowing;
using System.Threading.Channels;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Threading;
using Windows.Win32.UI.Shell.PropertiesSystem;
using Windows.Win32.UI.WindowsAndMessaging;
using LaunchUri = global::Windows.System.Launcher;

namespace QuavoLio.App;

public partial class App : Application, IXamlMetadataProvider
{
    private void OnExplicitLaunchRequested()
    {
        // Always queued rather than run inline, so this may be called from any thread; when
        // mainWindow is still null the queued work does nothing.
        uiDispatcher.TryEnqueue(() => mainWindow?.Show());
    }

    private void DisposeSingleInstance()
    {
        // Calling off the dispatcher thread throws instead of marshalling the call, so callers
        // must already be on the WinUI thread.
        if (!uiDispatcher.HasThreadAccess)
        {
            throw new InvalidOperationException(
                "The single-instance service must be disposed on the WinUI dispatcher thread.");
        }

        // The field is cleared after disposal, so a second call finds null and does nothing.
        singleInstance?.Dispose();
        singleInstance = null;
    }

    private void CloseStartupHealth()
    {
        // No bootstrap means no launch record to close, so there is nothing to mark or dispose.
        if (startupBootstrap is null)
        {
            return;
        }

        try
        {
            startupBootstrap.Store.MarkCleanExit(startupBootstrap.LaunchRecord.LaunchId);
        }
        catch (Exception)
        {
            // Ignore a missed completion record.
        }
        finally
        {
            // Runs whether or not MarkCleanExit threw, so the store is released even when the
            // clean-exit record could not be written.
            startupBootstrap.Store.Dispose();
        }
    }

    private void OnTrayCommand(TrayCommand command)
    {
        // The task from HandleTrayCommandAsync is discarded, so any exception it raises is not
        // observed by this method.
        uiDispatcher.TryEnqueue(() => { _ = HandleTrayCommandAsync(command); });
    }

    private async Task HandleTrayCommandAsync(TrayCommand command)
    {
        switch (command)
        {
            case TrayCommand.StartStop:
                // Toggles by passing the inverse of the current Enabled value; the null-forgiving
                // operator means lookupCoordinator must exist by the time a StartStop command is
                // handled.
                await lookupCoordinator!.SetEnabledAsync(
                    !lookupCoordinator.Enabled, CancellationToken.None);
                break;
            case TrayCommand.OpenReview:
                ShowTrayDestination(ShellDestination.Review);
                break;
            case TrayCommand.Settings:
                ShowTrayDestination(ShellDestination.Settings);
                break;
            case TrayCommand.Account:
                ShowTrayDestination(AccountDestination);
                break;
            case TrayCommand.Help:
                ShowTrayDestination(Shell.ShellDestination.Help);
                break;
            case TrayCommand.Feedback:
                ShowTrayDestination(Shell.ShellDestination.Feedback);
                break;
            case TrayCommand.About:
                await ShowAboutAsync();
                break;
            case TrayCommand.Exit:
                await ExitAsync(TerminationReason.ExplicitExit);
                break;
        }
    }

    private void ShowTrayDestination(ShellDestination destination)
    {
        // While any hover dialog is open only the window is brought forward, and the requested
        // destination is dropped rather than stored.
        if (HoverDialogPresenter.IsAnyOpen)
        {
            mainWindow?.Show();
            return;
        }

        if (currentSurface == ProductSurface.Product)
        {
            mainWindow?.ShowDestination(destination);
        }
        else
        {
            // On any surface other than Product the destination is kept in pendingTrayDestination
            // instead of navigating now; the window is shown either way.
            pendingTrayDestination = destination;
        }

        mainWindow?.Show();
    }

    private void OnTrayMenuRequested(TrayMenuRequest request)
    {
        uiDispatcher.TryEnqueue(() =>
        {
            // The language is read once so the menu and the account refresh below both use the
            // same value.
            string language = AppLanguageRuntime.Language;

            if (logger is not null)
            {
                logger.Information(
                    "TrayMenu",
                    $"Tray menu requested by '{request.Invocation}' on HWND=0x{request.AnchorHwnd:X}.");
            }

            // Lookup-enabled falls back to false when there is no coordinator, and the Review item
            // is offered only while the Product surface is showing.
            tray?.ShowMenu(request.AnchorHwnd, new TrayMenuState(
                lookupCoordinator?.Enabled ?? false,
                ShowReview: currentSurface == ProductSurface.Product,
                ShowAccount: ShowTrayAccount,
                localization: language));
            // The account refresh starts after the menu is shown and is not awaited, so the menu
            // opens without waiting for it.
            _ = RefreshTrayAccountAsync(language);
        });
    }

    private async Task ShowAboutAsync()
    {
        // Refuses to open a second About dialog, or one on top of an open settings content dialog,
        // or with no window to host it.
        if (aboutDialogOpen || settingsView?.IsContentDialogOpen == true || mainWindow is null)
        {
            return;
        }

        // Show the window first so the dialog has a live visual tree to attach to.
        mainWindow.Show();
        if (mainWindow.Content is not FrameworkElement host)
        {
            return;
        }

        // Right after Show the content may not yet be attached to a XamlRoot; one yield lets the
        // dispatcher run before the check is repeated and the dialog abandoned.
        if (host.XamlRoot is null)
        {
            await Task.Yield();
        }

        if (host.XamlRoot is null)
        {
            return;
        }

        AboutPresentation presentation = AboutPresentation.FromAssembly(
            "QuavoLio",
            typeof(App).Assembly,
            updateCoordinator?.Channel ?? default,
            "Copyright © LansaNor",
            AppLanguageRuntime.Language);
        // Set before the await so a tray About command arriving while the dialog is open hits the
        // guard at the top and returns.
        aboutDialogOpen = true;
        try
        {
            await AboutDialogPresenter.ShowAsync(host, presentation);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Cleared in finally so About can be opened again even after the dialog threw, since
            // that exception is swallowed above.
            aboutDialogOpen = false;
        }
    }

    /// <summary>
    /// Runs an action on the WinUI thread, inline when the caller already owns it.
    /// </summary>
    private void DispatchToUi(Action action)
    {
        // On the UI thread the action runs synchronously and its exceptions reach the caller;
        // otherwise it is queued, and if TryEnqueue returns false the action is dropped without
        // notice.
        if (uiDispatcher.HasThreadAccess)
        {
            action();
            return;
        }

        uiDispatcher.TryEnqueue(() => action());
    }

    /// <summary>Returns a task that completes after the UI action has been
    /// captured into the dispatcher queue and finishes on the WinUI thread.</summary>
    private ValueTask DispatchToUiAsync(Action action)
    {
        if (uiDispatcher.HasThreadAccess)
        {
            // On the inline path an exception from the action escapes this method directly instead
            // of faulting the returned task.
            action();
            return ValueTask.CompletedTask;
        }

        // Continuations run asynchronously so code awaiting this task does not resume inline
        // inside the dispatched work item on the UI thread.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The callback is wrapped by TranslationQueryScope.CaptureCallback on the calling thread,
        // before queueing, so the wrapping happens while the caller's ambient state is still
        // present.
        var apply = TranslationQueryScope.CaptureCallback(action);
        bool enqueued = uiDispatcher.TryEnqueue(() =>
        {
            try
            {
                apply();
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                // Exceptions from the action become a faulted task for the awaiting caller instead
                // of escaping into the dispatcher.
                completion.TrySetException(exception);
            }
        });
        if (!enqueued)
        {
            // A dispatcher that refuses the work item yields a cancelled task rather than one that
            // never completes.
            completion.TrySetCanceled();
        }

        return new ValueTask(completion.Task);
    }

    private async Task ApplyNetworkConnectionModeAsync(
        NetworkConnectionMode mode)
    {
        // Pending presentations are invalidated first, then captures, lookup, paragraph, select
        // and input translations are stopped, and only then is the transport mode switched, so
        // work started under the old mode is stopped before the change.
        inputPresentationGate.Invalidate();
        await CancelPriorLookupOwnersAsync();
        if (selectTranslateCoordinator is not null)
        {
            await selectTranslateCoordinator.CancelCurrentAsync(CancellationToken.None);
        }
        inputTranslateCoordinator?.CancelCurrentTranslation();
        if (networkTransport is not null)
        {
            await networkTransport.SetModeAsync(mode, CancellationToken.None);
        }
    }

    private IDisposable BeginTranslationQuery()
        => BeginTranslationQuery(TranslationMethod.Unknown);

    private IDisposable BeginTranslationQuery(TranslationMethod method)
    {
        // An account context carried by the current capture context wins; otherwise the membership
        // store's current context is used, and both may be null.
        MembershipStatusContext? accountContext =
            TranslationCaptureContext.Current?.AccountContext
            ?? membershipStatusStore?.CurrentContext();
        // Captured before the query starts so a concurrent logout or account switch cannot
        // both reset the learning context and let an in-flight server lookup write to it.
        Func<bool>? authorize = sessions?.CaptureAuthorizationGuard(
            accountContext?.UserId);
        // With no session service the guard is a static lambda that always returns false, so the
        // scope is never authorized; BeginQuery may also yield null when there is no router.
        return new TranslationQueryScope(
            networkRouter?.BeginQuery(),
            membershipStatusStore,
            accountContext,
            TranslationAnalyticsScope.Begin(method),
            authorize ?? (static () => false));
    }

    private void OnNetworkConnectionModeChanged(NetworkConnectionMode mode)
    {
        // The new mode value is not passed on; the router is only told that the mode changed.
        networkRouter?.ConnectionModeChanged();
    }

    private void OnRoutingEnvironmentChanged(
        NetworkRoutingEnvironmentSnapshot snapshot)
    {
        // Egress is paired with the current transport mode, or the enum default when there is no
        // transport, before availability is updated separately.
        networkRouter?.NetworkPathChanged(
            snapshot.Egress, networkTransport?.Mode ?? default);
        networkRouter?.SetAvailability(snapshot.Online, snapshot.Restricted);
    }

    private void OnProxySettingsChanged()
    {
        networkRouter?.ProxySettingsChanged(
            networkTransport?.Mode ?? default);
    }

    private void OnWifiNetworkChanged(string interfaceId)
    {
        networkRouter?.WifiNetworkChanged(interfaceId);
    }

    private void OnRoutingLifecycleEvent(WindowsLifecycleEvent lifecycleEvent)
    {
        // Only WillSleep and AutomaticResume reach the router; every other lifecycle kind is
        // ignored.
        if (lifecycleEvent.Kind == WindowsLifecycleEventKind.WillSleep)
        {
            networkRouter?.WillSleep();
        }
        else if (lifecycleEvent.Kind == WindowsLifecycleEventKind.AutomaticResume)
        {
            networkRouter?.DidWake();
        }
    }

    private (double Width, double MaxHeight)? ReadCardSize(PresentationCardSizeKind kind)
    {
        // AreaLookup reads the area card size and every other kind reads the select card size; the
        // result is null when there is no settings view model or no stored size.
        OverlayCardSize? size = kind == PresentationCardSizeKind.AreaLookup
            ? settingsViewModel?.AreaCardSize
            : settingsViewModel?.SelectCardSize;
        return size is null ? null : (size.Width, size.MaxHeight);
    }

    private Task SaveCardSizeAsync(
        PresentationCardSizeKind kind,
        double width,
        double maxHeight,
        CancellationToken token)
    {
        OverlayCardSize size = new(width, maxHeight);
        // The boolean flag is true only for AreaLookup, matching ReadCardSize; with no settings
        // view model the save is skipped and a completed task is returned.
        return settingsViewModel?.SavePanelSizeAsync(
                kind == PresentationCardSizeKind.AreaLookup, size, token)
            ?? Task.CompletedTask;
    }

    private async Task ShowInputTranslationAsync(bool toggle = false)
    {
        if (inputTranslateCoordinator is null)
        {
            return;
        }

        TriggerGestureSource gesture = TriggerGestureSource.Shortcut;
        // When FocusTranslationInputWindow reports true, the focused window handles the shortcut
        // and no new translation is started.
        if (FocusTranslationInputWindow())
        {
            return;
        }

        InputTranslateResult result = await inputTranslateCoordinator.ShowForCurrentTextAsync(
            gesture,
            default,
            toggle);
        // With no selected text the shortcut falls back to a lookup at the cursor position.
        if (result == InputTranslateResult.NoSelectedText)
        {
            await LookupAtCursorAsync(CancellationToken.None);
        }
    }

    private void OnInputWordPhraseCompleted(TranslationEntry entry)
    {
        // The entry is added to history before the scope check, so it is recorded even for a stale
        // query or with no scope at all.
        RecordQueryTranslationEntry(entry);
        // Unlike the select handler, a null scope counts as not current here, so the summary
        // refresh runs only inside a live, current query scope.
        if (TranslationQueryScope.Current?.IsCurrent != true)
        {
            return;
        }

        _ = learningStore?.RefreshSummaryAsync(CancellationToken.None);
    }

    private void OnTutorialChanged()
    {
        DispatchToUi(() =>
        {
            // Moves to Product only from Onboarding or Product, only when the tutorial reports no
            // unfinished progress (false, not null), and only for an authenticated session.
            if (currentSurface is ProductSurface.Onboarding or ProductSurface.Product &&
                onboardingTutorial?.HasUnfinishedProgress == false)
            {
                if (sessions?.Session.IsAuthenticated == true)
                {
                    ShowSurface(ProductSurface.Product);
                }
            }
        });
    }

    private AnalyticsLaunchAtLoginStatus CurrentStartupAnalyticsStatus()
    {
        // A new reader is created on each call, so the startup status is read fresh every time
        // rather than cached.
        return new WindowsStartupStatusReader().ReadStatus();
    }

    private void OnMainWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Every activation state other than Deactivated re-reads the startup status, so the
        // settings view reflects it each time the window is activated.
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            settingsViewModel?.RefreshStartupStatus();
        }
    }

    private void RefreshAnalyticsProperties()
    {
        DispatchToUi(() =>
        {
            if (settingsViewModel is not null)
            {
                // The settings snapshot is sent only when a settings view model exists; the
                // membership status below is sent regardless and may be null.
                analyticsService?.SetSettings(SettingsAnalyticsSnapshot.From(
                    settingsViewModel.CurrentSettings,
                    CurrentStartupAnalyticsStatus()));
            }

            analyticsService?.SetMembershipStatus(membershipStatusStore?.Status);
        });
    }

    private void OnAnalyticsSettingsChanged(object? sender, PropertyChangedEventArgs args)
        => RefreshAnalyticsProperties();

    private void OnAnalyticsMembershipChanged()
        => RefreshAnalyticsProperties();

    private void OnTutorialEvent(OnboardingTutorialEvent tutorialEvent)
    {
        journey?.Record(JourneyTutorialEventAdapter.From(tutorialEvent));
    }

    private void RecordAuthShown(AuthMode mode)
    {
        // AuthShown is recorded at most once; with no journey the flag stays unset, so a later
        // call made once a journey exists can still record it.
        if (authShownRecorded || journey is null)
        {
            return;
        }

        authShownRecorded = true;
        // Register and ResetPassword map directly; any other mode is reported as sign-in.
        journey.Record(new AnalyticsJourneyEvent.AuthShown(mode switch
        {
            AuthMode.Register => AnalyticsAuthMode.Register,
            AuthMode.ResetPassword => AnalyticsAuthMode.ResetPassword,
            _ => AnalyticsAuthMode.SignIn,
        }));
    }

    private void OnReminderLearningChanged(object? sender, EventArgs args)
    {
        DispatchToUi(RefreshReviewReminder);
    }

    private void OnReminderReviewChanged(object? sender, PropertyChangedEventArgs args)
    {
        DispatchToUi(RefreshReviewReminder);
    }

    private void OnReminderSettingsChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only the ReviewReminderEnabled property triggers a refresh, and it runs directly on the
        // raising thread rather than through DispatchToUi.
        if (args.PropertyName == "ReviewReminderEnabled")
        {
            RefreshReviewReminder();
        }
    }

    private void OnReviewRoundCompleted()
    {
        DispatchToUi(() => reviewReminder?.RecordRoundCompletion());
    }

    private void RefreshReviewReminder()
    {
        HomeSummary? summary = learningStore?.Summary;
        // A review session projection takes precedence: its confirmed remaining count is used;
        // otherwise the summary's due count, which is null when there is no summary.
        int? remaining = reviewView?.ViewModel?.HasSessionProjection == true
            ? reviewView.ViewModel.ConfirmedRemainingCount
            : summary?.DueReviewCount;
        // The reminder is active only when signed in and a count is known; for example a signed-in
        // user with no projection and 7 due reviews gives Update(7, true, enabled).
        reviewReminder?.Update(
            remaining,
            sessions?.Session.IsAuthenticated == true && remaining.HasValue,
            settingsViewModel?.ReviewReminderEnabled ?? false);
    }

    private void UpdateReviewReminderPresentation()
    {
        DispatchToUi(() =>
        {
            tray?.SetReviewReminder(reviewReminder?.StatusItemText, reviewReminder?.MenuItemText);
            // The timer is stopped before any restart, so clearing QuietPeriodEnd leaves it
            // stopped.
            reviewReminderTimer?.Stop();
            if (reviewReminderTimer is not null &&
                reviewReminder?.QuietPeriodEnd is DateTimeOffset quietPeriodEnd)
            {
                TimeSpan delay = quietPeriodEnd - DateTimeOffset.UtcNow;
                // A quiet period ending 90 seconds from now gives a 90-second interval; one that
                // ended 5 seconds ago gives 1 millisecond, so the timer fires at once instead of
                // getting a zero or negative interval.
                reviewReminderTimer.Interval = delay > TimeSpan.Zero
                    ? delay
                    : TimeSpan.FromMilliseconds(1);
                reviewReminderTimer.Start();
            }
        });
    }

    private void OnSessionChanged(AuthSession session)
    {
        // The transition pairs this session with a getter for the live session; IsCurrent and
        // RunAsync report false once a newer session has replaced it, and each step below then
        // stops.
        SessionTransition transition = new(session, () => sessions?.Session);
        if (!transition.IsCurrent)
        {
            return;
        }

        // Membership activation and retiring the pronunciation context run synchronously on the
        // raising thread, before the UI work is queued.
        membershipStatusStore?.Activate(session.IsAuthenticated ? session.User?.Id : null);
        learningPronunciationSession?.RetireUnauthorizedContext();
        uiDispatcher.TryEnqueue(async () =>
        {
            if (!transition.IsCurrent)
            {
                return;
            }

            if (!productCompositionReady)
            {
                // Before product composition is ready the latest session is only stored, and none
                // of the reset or learning work below runs.
                compositionSession = session;
                return;
            }

            // Both flags are captured before any change so the LoggedIn check below sees the state
            // from before this transition.
            bool wasAuthenticated = observedSession.IsAuthenticated;
            bool wasRecovering = Volatile.Read(ref sessionRecoveryPending);
            // The net effect is that sessionRecoveryPending is false after this step in every
            // case; a signed-in session ends recovery and a pending recovery is cleared.
            if (session.IsAuthenticated || Volatile.Read(ref sessionRecoveryPending))
            {
                Volatile.Write(ref sessionRecoveryPending, false);
            }

            if (!session.IsAuthenticated)
            {
                authView?.ViewModel?.MarkSignedOut();
            }

            // On a reset, input presentation and region captures are stopped first, then lookup,
            // paragraph and select work is closed in that order, each awaited step returning early
            // if the transition is superseded.
            bool requiresReset = LearningSessionTransition.RequiresReset(observedSession, session);
            if (requiresReset)
            {
                inputPresentationGate.Invalidate();
                inputTranslateCoordinator?.ResetForAccountChange();
                inputTranslatePanel?.Dismiss();
                CancelRegionCaptureOwners();
            }

            if (requiresReset && lookupCoordinator is not null)
            {
                if (!await transition.RunAsync(
                        () => lookupCoordinator.CloseAsync(CancellationToken.None)))
                {
                    return;
                }
            }

            if (requiresReset && paragraphTranslationCoordinator is not null)
            {
                if (!await transition.RunAsync(
                        () => paragraphTranslationCoordinator.CloseAsync(CancellationToken.None)))
                {
                    return;
                }
            }

            if (requiresReset && selectTranslateCoordinator is not null)
            {
                if (!await transition.RunAsync(
                        () => selectTranslateCoordinator.CancelCurrentAsync(CancellationToken.None).AsTask()))
                {
                    return;
                }
            }

            if (session.IsAuthenticated)
            {
                // Registration progress is reloaded before first-device setup, which must finish
                // under the same transition before login is recorded.
                onboardingTutorial?.ReloadRegistrationProgress();
                if (!await transition.RunAsync(CompleteFirstDeviceSetupAsync))
                {
                    return;
                }

                // LoggedIn is recorded only for a fresh sign-in: not already authenticated, not a
                // session recovery, and not a registration that was just accepted.
                if (!wasAuthenticated && !wasRecovering && !registrationJustAccepted)
                {
                    journey?.Record(new AnalyticsJourneyEvent.LoggedIn());
                }

                // Cleared after any authenticated transition, so the registration exemption
                // applies to a single session change only.
                registrationJustAccepted = false;
            }

            // A final check before committing, so a superseded transition never overwrites
            // observedSession or applies its session.
            if (!transition.IsCurrent)
            {
                return;
            }

            observedSession = session;
            ApplySession(session);
            if (requiresReset)
            {
                // Learning data is reloaded only when the session change needed a reset.
                await RefreshLearningForSessionAsync(transition);
            }
        });
    }

    private Task CompleteFirstDeviceSetupAsync()
    {
        // All four dependencies are required; if any is missing, first-device setup is skipped and
        // a completed task is returned.
        if (deviceFirstSetup is not null &&
            settingsViewModel is not null &&
            startup is not null &&
            sessions is not null)
        {
            // Launch at startup is switched on through a controller tagged FirstDeviceSetup that
            // reports the change to analytics, and setup completion is recorded as a journey
            // event.
            return deviceFirstSetup.CompleteForSessionAsync(
                sessions.Session,
                CurrentStartupAnalyticsStatus,
                token => settingsViewModel.SetLaunchAtStartupAsync(
                    true,
                    token,
                    new AnalyticsStartupController(
                        startup,
                        AnalyticsLaunchAtLoginSource.FirstDeviceSetup,
                        change => analyticsService?.LaunchAtLoginChanged(change))),
                status => journey?.Record(new AnalyticsJourneyEvent.SetupCompleted(status)),
                CancellationToken.None);
        }

        return Task.CompletedTask;
    }

    private async Task RefreshLearningForSessionAsync(SessionTransition transition)
    {
        if (!transition.IsCurrent)
        {
            return;
        }

        AuthSession session = transition.Session;
        // Per-session state is reset in a fixed order and the reminder is recomputed before the
        // signed-out check, so signing out still clears the count.
        lookupCompletionGate.Reset();
        learningStore?.ResetForSession();
        reviewReminder?.Activate(session.User?.Id);
        settingsViewModel?.ActivateMembershipSession(session.User?.Id);
        homeView?.ViewModel?.ActivateSession(session.User?.Id);
        vocabularyView?.ViewModel?.ResetForSession();
        reviewView?.ViewModel?.ResetForSession();
        RefreshReviewReminder();
        if (!session.IsAuthenticated || learningStore is null)
        {
            return;
        }

        // For a signed-in session with a store, membership is refreshed, then the summary,
        // vocabulary and review load in sequence, each abandoned once a newer session has replaced
        // this one.
        settingsViewModel?.RequestMembershipRefresh();
        if (!await transition.RunAsync(
                () => learningStore.RefreshSummaryAsync(CancellationToken.None)))
        {
            return;
        }

        // Views are copied to locals so each lambda uses the instance that passed the null check.
        VocabularyView? vocabulary = vocabularyView;
        if (vocabulary is not null)
        {
            if (!await transition.RunAsync(
                    () => vocabulary.RefreshForSessionAsync(CancellationToken.None)))
            {
                return;
            }
        }

        ReviewViewModel? review = reviewView?.ViewModel;
        if (review is not null)
        {
            await transition.RunAsync(() => review.LoadAsync(CancellationToken.None));
        }
    }

    private void OnLookupStateChanged(LookupState state)
    {
        // Only a scope that exists and is stale is ignored; with no scope at all the state is
        // still processed.
        if (TranslationQueryScope.Current?.IsCurrent == false)
        {
            return;
        }

        // Failures are observed before the completion gate, so a membership-limit failure requests
        // a refresh even when the gate rejects the state.
        ObserveLookupFailure(state.Failure);
        if (!lookupCompletionGate.TryAccept(state))
        {
            return;
        }

        // Only entries with word content go into history, but success and a summary refresh follow
        // for every state the gate accepts.
        TranslationEntry? entry = state.Response?.Entry;
        if (entry is not null && entry.HasWordContent)
        {
            RecordQueryTranslationEntry(entry);
        }

        RecordTranslationSucceeded(TranslationMethod.Unknown);
        _ = learningStore?.RefreshSummaryAsync(CancellationToken.None);
    }

    private void OnSelectWordPhraseCompleted(TranslationEntry entry)
    {
        // Same rule as the lookup handler: only a stale scope stops processing, and a null scope
        // proceeds.
        if (TranslationQueryScope.Current?.IsCurrent == false)
        {
            return;
        }

        RecordQueryTranslationEntry(entry);
        RecordTranslationSucceeded(TranslationMethod.Select);
        _ = learningStore?.RefreshSummaryAsync(CancellationToken.None);
    }

    private void ObserveLookupFailure(LookupFailure? failure)
    {
        // Only MembershipLimitReached requests a membership refresh, and it goes through the
        // current query scope, so with no scope nothing is requested.
        if (failure is not null && failure.Kind == LookupFailureKind.MembershipLimitReached)
        {
            TranslationQueryScope.Current?.RequestMembershipRefresh();
        }
    }

    private void RecordQueryTranslationEntry(TranslationEntry entry)
    {
        // homeViewModel is read with Volatile.Read so a value assigned on another thread is seen
        // here.
        TranslationQueryHistory.Record(Volatile.Read(ref homeViewModel), entry);
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args)
    {
        // A transport reset starts on every availability change and is not awaited.
        _ = ResetNetworkTransportAsync();
        if (args.IsAvailable)
        {
            // When the network returns, recovery is notified at once, and again by
            // ResetNetworkTransportAsync once its reset finishes.
            networkRecoveryCoordinator?.NotifyNetworkChanged();
            return;
        }

        ProductNetworkHealth? health = productNetworkHealth;
        if (health is not null)
        {
            // Going offline is recorded as an attempt that begins and immediately fails with
            // Offline.
            health.Failed(health.Begin(), ProductNetworkFailure.Offline);
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs args)
    {
        _ = ResetNetworkTransportAsync();
    }

    private async Task ResetNetworkTransportAsync()
    {
        try
        {
            if (networkTransport is not null)
            {
                await networkTransport.ResetAsync(CancellationToken.None);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        networkRecoveryCoordinator?.NotifyNetworkChanged();
    }

    /// <summary>
    /// Only network or service unavailability keep a session restore pending; any other restore
    /// outcome ends recovery.
    /// </summary>
    private static bool IsPendingSessionRecovery(SessionRestoreKind kind)
        => kind is SessionRestoreKind.NetworkUnavailable or SessionRestoreKind.ServiceUnavailable;

    private async Task<bool> ExecuteNetworkRecoveryAttemptAsync(CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The attempt runs on the UI thread and the result is bridged back through the completion
        // source; true means every applicable step finished.
        bool enqueued = uiDispatcher.TryEnqueue(async () =>
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetResult(false);
                    return;
                }

                // A restore is attempted only while recovery is pending, an auth view model exists
                // and the session is still signed out; in any other case the pending flag is left
                // as it is.
                if (Volatile.Read(ref sessionRecoveryPending))
                {
                    AuthViewModel? auth = authView?.ViewModel;
                    if (auth is not null && sessions?.Session.IsAuthenticated != true)
                    {
                        await auth.RestoreAsync(cancellationToken);
                        SessionRestoreKind? restoreState = auth.RestoreState;
                        // The flag stays set only when the restore again reports network or
                        // service unavailability.
                        Volatile.Write(
                            ref sessionRecoveryPending,
                            restoreState is { } kind && IsPendingSessionRecovery(kind));
                        if (Volatile.Read(ref sessionRecoveryPending))
                        {
                            if (shell is not null)
                            {
                                // The restore issue is published to the shell state so it can be
                                // shown while recovery is still pending.
                                shell.UpdateState(shell.State with { RestoreIssue = restoreState });
                            }

                            completion.TrySetResult(false);
                            return;
                        }
                    }
                }

                if (sessions?.Session.IsAuthenticated == true)
                {
                    MembershipStatusStore? membership = membershipStatusStore;
                    if (membership is not null)
                    {
                        await membership.RefreshAsync(cancellationToken);
                        // A failed membership refresh ends the attempt with false before the
                        // learning summary is touched.
                        if (membership.LastRefreshFailed)
                        {
                            completion.TrySetResult(false);
                            return;
                        }
                    }

                    LearningStore? store = learningStore;
                    if (store is not null)
                    {
                        // The second argument is true here, unlike the summary refreshes elsewhere
                        // in this file.
                        await store.RefreshSummaryAsync(cancellationToken, true);
                    }
                }

                completion.TrySetResult(true);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Exceptions other than OutOfMemoryException fault the returned task instead of
                // producing false.
                completion.TrySetException(exception);
            }
        });
        if (!enqueued)
        {
            // A work item the dispatcher refuses counts as an unfinished attempt.
            return false;
        }

        return await completion.Task;
    }

    private static async Task<bool> LaunchMembershipPurchaseAsync(
        Uri uri, CancellationToken cancellationToken)
    {
        // Argument and cancellation checks run before the launcher is called; the result is the
        // launcher's success flag, and the token is passed to AsTask.
        ArgumentNullException.ThrowIfNull(uri);
        cancellationToken.ThrowIfCancellationRequested();
        return await LaunchUri.LaunchUriAsync(uri).AsTask(cancellationToken);
    }

    private void CancelRegionCaptureOwners()
    {
        // The three capture token sources are cancelled before the region selection controller
        // itself is cancelled.
        CancelAndReleaseCapture(ref shortcutRegionSelectionCancellation);
        CancelAndReleaseCapture(ref activeRegionSelectionCapture);
        CancelAndReleaseCapture(ref areaTranslationCaptureCancellation);
        regionSelectionController?.Cancel();
    }

    private static void CancelAndReleaseCapture(
        ref CancellationTokenSource? owner)
    {
        // The field is cleared before cancelling, so the source is released from its owner first
        // and the field no longer refers to a disposed source.
        CancellationTokenSource? capture = owner;
        owner = null;
        if (capture is null)
        {
            return;
        }

        try
        {
            // An ObjectDisposedException from an already disposed source is ignored, and the
            // source is disposed in finally whether or not cancelling threw.
            capture.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            capture.Dispose();
        }
    }

    private async Task CancelPriorLookupOwnersAsync()
    {
        // Captures are cancelled first, then the lookup and paragraph coordinators are closed one
        // after the other, each awaited.
        CancelRegionCaptureOwners();
        if (lookupCoordinator is not null)
        {
            await lookupCoordinator.CloseAsync(CancellationToken.None);
        }

        if (paragraphTranslationCoordinator is not null)
        {
            await paragraphTranslationCoordinator.CloseAsync(CancellationToken.None);
        }
    }
}
