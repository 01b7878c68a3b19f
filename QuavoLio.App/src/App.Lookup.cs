/*
 * Routes lookup, area-translation and shortcut region-selection triggers into their coordinators,
 * and builds the update service, API options and diagnostic helpers for the app. Each trigger
 * checks the same gates before starting: a missing coordinator, an open hover dialog, paused
 * lookup, suppressed shortcut recording, or an input-translate panel that has key focus. It then
 * cancels any running select-translate work, and shortcut triggers check admission again. Native
 * gesture phases share the shortcutRegionSelectionCancellation field with
 * StartShortcutRegionTranslationAsync, which passes a finished selection on to
 * CaptureAndTranslateRegionAsync. Each cancellation field is taken over by newer work and cleared
 * only by the call that still owns it.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using QuavoLio.App.AppExclusions;
using QuavoLio.App.AutomaticUpdates;
using QuavoLio.App.Auth;
using QuavoLio.App.Design;
using QuavoLio.App.Diagnostics;
using QuavoLio.App.Home;
using QuavoLio.App.Identity;
using QuavoLio.App.InputTranslate;
using QuavoLio.App.Learning;
using QuavoLio.App.Lifecycle;
using QuavoLio.App.Membership;
using QuavoLio.App.Onboarding;
using QuavoLio.App.Overlay;
using QuavoLio.App.Platform;
using QuavoLio.App.Settings;
using QuavoLio.App.Shell;
using QuavoLio.App.Speech;
using QuavoLio.App.Updates;
using QuavoLio.Compatibility;
using QuavoLio.Core;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Diagnostics;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;
using QuavoLio.Core.Networking.Routing;
using QuavoLio.Core.Updates;
using QuavoLio.Lookup.Contracts;
using QuavoLio.Presentation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using PixelRect = QuavoLio.App.Platform.PixelRect;
using PresentationPixelRect = QuavoLio.Presentation.PixelRect;

namespace QuavoLio.App;

public partial class App : Application
{
    private async Task StartLookupAsync(
        LookupTriggerRequest request)
    {
        // Only shortcut requests get a validator. For other triggers it stays null, so the later
        // admitted?.Invoke() == false checks never block them.
        var admitted = request.IsShortcut
            ? shortcutAdmission?.CaptureValidator()
            : null;
        // Any one of these gates ends the trigger silently, before any select-translate work is
        // cancelled.
        if (lookupCoordinator is null || settingsViewModel is null ||
            HoverDialogPresenter.IsAnyOpen ||
            admitted?.Invoke() == false ||
            settingsViewModel.LookupPaused ||
            (shortcutRecordingGate?.IsTriggerSuppressed ?? false) ||
            (inputTranslatePanel?.IsKey ?? false))
        {
            return;
        }
        inputTranslatePanel?.DismissForReplacement();
        if (selectTranslateCoordinator is not null)
        {
            // CancellationToken.None lets the cancellation of the previous select-translate
            // session run to completion instead of being cut short itself.
            await selectTranslateCoordinator.CancelCurrentAsync(
                CancellationToken.None);
        }
        // Admission is checked again because it may change while the await above is pending. A
        // shortcut that lost admission in that gap does not start a lookup.
        if (admitted?.Invoke() == false)
        {
            return;
        }
        // The source language is always "auto". A secondary target of "none" becomes null, so the
        // context carries no secondary language.
        await lookupCoordinator.StartAsync(
            CreateLookupTriggerContext(
                request,
                "auto",
                settingsViewModel.TargetLanguage,
                secondaryTargetLanguage:
                    settingsViewModel.SecondaryTargetLanguage is "none"
                        ? null
                        : settingsViewModel.SecondaryTargetLanguage,
                englishPronunciation:
                    settingsViewModel.EnglishPronunciation));
    }

    /// <summary>
    /// The returned task is discarded. StartAreaTranslationAsync catches its own failures, and it
    /// is called without fromShortcut, so no admission validator applies.
    /// </summary>
    private void OnAreaTranslationRequested() =>
        _ = StartAreaTranslationAsync();

    /// <summary>
    /// Compatibility endpoints cross to the WinUI thread, then wait for the
    /// complete trigger before the returned task finishes.
    /// </summary>
    private Task StartCompatibilityLookupAsync(
        LookupTriggerContext context)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the UI thread when TrySetResult or TrySetException is called there.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // TryEnqueue returns false when the dispatcher cannot take the work. The else branch then
        // completes the task successfully without starting a lookup.
        if (!uiDispatcher.TryEnqueue(async () =>
        {
            try
            {
                // A null shortcutAdmission counts as allowed, but a null settingsViewModel blocks,
                // because null?.LookupPaused == false is false.
                if ((shortcutAdmission?.IsAllowed ?? true) &&
                    !HoverDialogPresenter.IsAnyOpen &&
                    settingsViewModel?.LookupPaused == false &&
                    shortcutRecordingGate?.IsTriggerSuppressed != true &&
                    lookupCoordinator is { } coordinator)
                {
                    await coordinator.StartAsync(context);
                }
                // The task also completes successfully when a gate skipped the lookup, so callers
                // cannot tell a skip from a finished lookup.
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                // Exceptions from the coordinator reach the caller through the returned task
                // instead of escaping on the dispatcher.
                completion.TrySetException(exception);
            }
        }))
        {
            completion.TrySetResult();
        }
        return completion.Task;
    }

    private void HandleRegionSelection(
        RegionSelectionGestureRequest request,
        NativeInputMonitorController inputMonitor)
    {
        // Whenever the panel has key focus, every phase is dropped. Only Pressed records a
        // diagnostic, so each gesture is logged once.
        if (regionSelectionController is null ||
            (inputTranslatePanel?.IsKey ?? false))
        {
            if (request.Phase == RegionSelectionGesturePhase.Pressed &&
                (inputTranslatePanel?.IsKey ?? false))
            {
                inputMonitor?.RecordShortcutDecision(
                    DiagnosticMilestoneKind.ShortcutPanelSuppressedRecording);
            }
            return;
        }
        try
        {
            switch (request.Phase)
            {
                case RegionSelectionGesturePhase.Armed:
                    break;
                case RegionSelectionGesturePhase.Pressed:
                    // && binds tighter than ||. A press is rejected when admission is denied, or
                    // when the press is older than the last admission change. For example, a press
                    // stamped 1000 ms after an admission change at 1200 ms is suppressed.
                    if (shortcutAdmission?.IsAllowed == false
                        || shortcutAdmission is not null &&
                        request.TimestampMs < shortcutAdmission.ChangedAtMilliseconds)
                    {
                        inputMonitor?.RecordShortcutDecision(
                            DiagnosticMilestoneKind.ShortcutAppSuppressedAdmission);
                        break;
                    }
                    if (HoverDialogPresenter.IsAnyOpen)
                    {
                        inputMonitor?.RecordShortcutDecision(
                            DiagnosticMilestoneKind.ShortcutSuppressedByProductWindow);
                        break;
                    }
                    inputMonitor?.RecordShortcutDecision(
                        DiagnosticMilestoneKind.ShortcutForwarded);
                    // The earlier selection is cancelled and disposed before it is replaced, so
                    // only the newest press owns the field and can receive the later phases.
                    shortcutRegionSelectionCancellation?.Cancel();
                    shortcutRegionSelectionCancellation?.Dispose();
                    shortcutRegionSelectionCancellation = new CancellationTokenSource();
                    _ = StartShortcutRegionTranslationAsync(
                        shortcutRegionSelectionCancellation);
                    break;
                // Clearing the field makes any Began, Changed or Completed phases that arrive late
                // for this gesture fall into the null checks below and be ignored.
                case RegionSelectionGesturePhase.Cancelled:
                    shortcutRegionSelectionCancellation?.Cancel();
                    shortcutRegionSelectionCancellation?.Dispose();
                    shortcutRegionSelectionCancellation = null;
                    regionSelectionController.Cancel();
                    break;
                case RegionSelectionGesturePhase.Began:
                    // Began, Changed and Completed go to the controller only while a source
                    // created by an accepted Pressed phase is still present.
                    if (shortcutRegionSelectionCancellation is null)
                    {
                        break;
                    }
                    regionSelectionController.BeginNativeSelection(request);
                    break;
                case RegionSelectionGesturePhase.Changed:
                    if (shortcutRegionSelectionCancellation is null)
                    {
                        break;
                    }
                    regionSelectionController.UpdateNativeSelection(request);
                    break;
                case RegionSelectionGesturePhase.Completed:
                    if (shortcutRegionSelectionCancellation is null)
                    {
                        break;
                    }
                    regionSelectionController.CompleteNativeSelection(request);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // A later gesture or shutdown preempts an unfinished
            // native-owned selection with silence.
        }
        catch (Exception)
        {
            // Failures must not tear down the native gesture handling.
        }
    }

    private async Task StartShortcutRegionTranslationAsync(
        CancellationTokenSource selectionSource)
    {
        // The validator is captured before the first await so admission can be checked again after
        // select-translate cancellation.
        var admitted = shortcutAdmission?.CaptureValidator();
        using var routeQuery = networkRouter?.BeginQuery();
        // The capture context is built from the selection source's token. Its Token drives the
        // later work, because selectionSource itself is disposed before capture begins.
        using var account =
            new TranslationCaptureContext(
                membershipStatusStore, selectionSource.Token);
        if (regionSelectionController is null ||
            paragraphTranslationCoordinator is null ||
            settingsViewModel is null)
        {
            return;
        }
        // Taken here because selectionSource is disposed before CaptureAndTranslateRegionAsync,
        // while this token is still handed to it.
        var cancellationToken = account.Token;
        var selectionSourceReleased = false;
        try
        {
            if (selectTranslateCoordinator is not null)
            {
                await selectTranslateCoordinator.CancelCurrentAsync(
                    CancellationToken.None);
                account.ThrowIfRetired();
            }
            if (admitted?.Invoke() == false)
            {
                return;
            }
            var selection =
                await account.AwaitAsync(
                    token =>
                        regionSelectionController.SelectFromShortcutAsync(
                            token: token));
            if (selection is null)
            {
                return;
            }
            // The field is cleared only if it still holds this call's source. A newer press may
            // already have replaced it, and that newer source must stay.
            if (ReferenceEquals(
                shortcutRegionSelectionCancellation, selectionSource))
            {
                shortcutRegionSelectionCancellation = null;
            }
            // Setting the flag after disposal keeps the finally block from disposing the source a
            // second time.
            selectionSource.Dispose();
            selectionSourceReleased = true;
            await CaptureAndTranslateRegionAsync(
                selection.Value, cancellationToken);
            // Rechecked after the capture finishes so that retirement during translation ends as
            // an OperationCanceledException, which the catch below swallows.
            account.ThrowIfRetired();
        }
        catch (OperationCanceledException)
        {
            // Exit/user preempted the region selection or subsequent work.
        }
        catch (Exception)
        {
            // A translation failure cannot terminate the tray and
            // native shortcut service.
        }
        finally
        {
            if (ReferenceEquals(
                    shortcutRegionSelectionCancellation, selectionSource))
            {
                shortcutRegionSelectionCancellation = null;
            }
            if (!selectionSourceReleased)
            {
                selectionSource.Dispose();
            }
        }
    }

    private async Task CaptureAndTranslateRegionAsync(
        PixelRect selection,
        CancellationToken cancellationToken)
    {
        using var routeQuery = networkRouter?.BeginQuery();
        using var account =
            new TranslationCaptureContext(
                membershipStatusStore, cancellationToken);
        if (regionSelectionController is null ||
            paragraphTranslationCoordinator is null ||
            settingsViewModel is null)
        {
            return;
        }
        // Any earlier capture source is handed to CancelAndReleaseCapture by reference before this
        // call's linked source takes over the field.
        CancelAndReleaseCapture(ref activeRegionSelectionCapture);
        // The linked source stops this capture when the account token is cancelled or when a later
        // call cancels it through activeRegionSelectionCapture.
        using var source =
            CancellationTokenSource.CreateLinkedTokenSource(
                account.Token);
        activeRegionSelectionCapture = source;
        var token = source.Token;
        try
        {
            // The area-selection overlay is still closing as the async
            // shortcut continuation wakes. A settling delay keeps the capture
            // from observing the closing selection window.
            var captureStarted = Stopwatch.GetTimestamp();
            WriteRegionCaptureMilestone(
                DiagnosticMilestoneKind.CaptureStarted,
                DiagnosticMilestoneOutcome.Started,
                captureStarted);
            RegionCaptureResult capture;
            try
            {
                // If cancellation arrives during the settle delay, the capture is never started
                // and the cancelled milestone is written.
                await Task.Delay(
                    RegionSelectionController.WindowCloseSettleDelay,
                    token);
                account.ThrowIfRetired();
                // The lambda ignores the token AwaitAsync supplies and passes the linked token, so
                // the newer-capture cancellation also reaches the controller.
                capture =
                    await account.AwaitAsync(
                        _ =>
                            regionSelectionController.CaptureAsync(
                                selection, token: token));
                token.ThrowIfCancellationRequested();
                WriteRegionCaptureMilestone(
                    DiagnosticMilestoneKind.CaptureCompleted,
                    DiagnosticMilestoneOutcome.Success,
                    captureStarted);
            }
            catch (OperationCanceledException)
                when (token.IsCancellationRequested)
            {
                WriteRegionCaptureMilestone(
                    DiagnosticMilestoneKind.CaptureCompleted,
                    DiagnosticMilestoneOutcome.Cancelled,
                    captureStarted);
                throw;
            }
            catch (Exception)
            {
                // A cancellation or retirement that arrived during the failed capture ends quietly
                // here, before a failure milestone or popup appears.
                token.ThrowIfCancellationRequested();
                account.ThrowIfRetired();
                WriteRegionCaptureMilestone(
                    DiagnosticMilestoneKind.CaptureCompleted,
                    DiagnosticMilestoneOutcome.Failure,
                    captureStarted);
                // The selection window is dismissed before the screenshot failure is shown at the
                // rectangle the user selected.
                regionSelectionController.DismissSelectionWindow();
                await paragraphTranslationCoordinator.ShowFailureAsync(
                    new PresentationPixelRect(
                        selection.Left, selection.Top,
                        selection.Width, selection.Height),
                    settingsViewModel.TargetLanguage,
                    regionSelectionController.EffectiveDpi,
                    new PresentationFailure(
                        PresentationFailureKind.Screenshot),
                    token);
                account.ThrowIfRetired();
                return;
            }
            // Last cancellation check before the image bytes go to translation. The capture's own
            // selection and DPI are used, not the requested rectangle.
            token.ThrowIfCancellationRequested();
            await paragraphTranslationCoordinator.TranslateAsync(
                capture.ImageBytes,
                new PresentationPixelRect(
                    capture.Selection.Left, capture.Selection.Top,
                    capture.Selection.Width, capture.Selection.Height),
                settingsViewModel.TargetLanguage,
                capture.Dpi, token);
            account.ThrowIfRetired();
        }
        finally
        {
            // The field is cleared only if a newer capture has not already taken it.
            if (ReferenceEquals(activeRegionSelectionCapture, source))
            {
                activeRegionSelectionCapture = null;
            }
        }
    }

    private void WriteRegionCaptureMilestone(
        DiagnosticMilestoneKind kind,
        DiagnosticMilestoneOutcome outcome,
        long startedQpc)
    {
        if (diagnosticLog is null)
        {
            return;
        }
        try
        {
            var completed = Stopwatch.GetTimestamp();
            // For Started, the end stamp is the start timestamp itself. For other outcomes it is
            // the current time. The duration always runs from startedQpc to now, so it is near
            // zero for Started.
            var started = outcome == DiagnosticMilestoneOutcome.Started
                ? startedQpc
                : completed;
            // Only Failure is logged as an error. StartQpc is always written as 0.
            diagnosticLog.Write(new MilestoneDiagnostic(
                DateTimeOffset.UtcNow,
                outcome == DiagnosticMilestoneOutcome.Failure
                    ? DiagnosticSeverity.Error
                    : DiagnosticSeverity.Information,
                QuavoLioEventSource.Log.LaunchId,
                QuavoLioEventSource.Log.SessionId,
                kind,
                StartQpc: 0,
                EndQpc: started,
                QpcFrequency: Stopwatch.Frequency,
                DurationMicroseconds: MicrosecondsBetween(startedQpc, completed),
                Subsystem: DiagnosticMilestoneSubsystem.Capture,
                Outcome: outcome));
        }
        catch (Exception)
        {
            // Capture progress is more important than diagnostics collection.
        }
    }

    /// <summary>
    /// Converts a QPC tick difference to microseconds. For example, with a frequency of 10,000,000
    /// and a difference of 25,000 ticks, the result is 25,000 × 1,000,000 / 10,000,000 = 2,500.
    /// </summary>
    private static long MicrosecondsBetween(
        long startedQpc,
        long completedQpc)
    {
        // A start of zero or less, or a completion earlier than the start, yields 0 rather than a
        // negative or meaningless duration.
        if (startedQpc <= 0 || completedQpc < startedQpc)
        {
            return 0;
        }
        var value = (completedQpc - startedQpc) * 1_000_000.0 /
                    Stopwatch.Frequency;
        // The rounded result is capped at 3,600,000,000 microseconds, which is one hour.
        return Math.Min(3_600_000_000L,
            checked((long)Math.Round(value)));
    }

    private async Task StartAreaTranslationAsync(bool fromShortcut = false)
    {
        // Only shortcut-initiated area translation captures an admission validator. The default
        // false path is never blocked by admission.
        var admitted = fromShortcut
            ? shortcutAdmission?.CaptureValidator()
            : null;
        using var routeQuery = networkRouter?.BeginQuery();
        if (regionSelectionController is null ||
            paragraphTranslationCoordinator is null ||
            HoverDialogPresenter.IsAnyOpen ||
            admitted?.Invoke() == false ||
            settingsViewModel is null ||
            settingsViewModel.LookupPaused ||
            (shortcutRecordingGate?.IsTriggerSuppressed ?? false) ||
            (inputTranslatePanel?.IsKey ?? false))
        {
            return;
        }
        // Any earlier area capture is cancelled before this call's source is stored, so only the
        // newest area translation keeps running.
        CancelAndReleaseCapture(ref areaTranslationCaptureCancellation);
        // The source is disposed when the method exits. The finally block removes it from the
        // field first, unless a newer call has already replaced it.
        using var source = new CancellationTokenSource();
        areaTranslationCaptureCancellation = source;
        using var account =
            new TranslationCaptureContext(
                membershipStatusStore, source.Token);
        try
        {
            if (selectTranslateCoordinator is not null)
            {
                await selectTranslateCoordinator.CancelCurrentAsync(
                    CancellationToken.None);
                account.ThrowIfRetired();
            }
            account.ThrowIfRetired();
            if (admitted?.Invoke() == false)
            {
                return;
            }
            var capture = await account.AwaitAsync(
                token =>
                    regionSelectionController.SelectAndCaptureAsync(
                        dpi: 0, token: token));
            // A null capture means nothing was selected or captured, so no translation starts.
            if (capture is null)
            {
                return;
            }
            // The translation uses the capture's selection and DPI with account.Token, so
            // retirement of the account also stops it.
            await paragraphTranslationCoordinator.TranslateAsync(
                capture.ImageBytes,
                new PresentationPixelRect(
                    capture.Selection.Left, capture.Selection.Top,
                    capture.Selection.Width, capture.Selection.Height),
                settingsViewModel.TargetLanguage, capture.Dpi,
                account.Token);
            account.ThrowIfRetired();
        }
        catch (OperationCanceledException)
        {
            // Newer capture or application shutdown supersedes area translation.
        }
        catch (Exception)
        {
            // Paragraph fallback owns presentation; the product gesture and the
            // caller's hook registration stay usable if unexpected work faults.
        }
        finally
        {
            // A newer area translation may already own the field, so it is cleared only when it
            // still refers to this source.
            if (ReferenceEquals(areaTranslationCaptureCancellation, source))
            {
                areaTranslationCaptureCancellation = null;
            }
        }
    }

    /// <summary>
    /// LookupSessionId is always 0 and SelectedText is empty. A Dpi of zero or less becomes 96, so
    /// a request with Dpi 0 gives 96 and one with 144 keeps 144.
    /// </summary>
    internal static LookupTriggerContext CreateLookupTriggerContext(
        LookupTriggerRequest request,
        string sourceLanguage,
        string targetLanguage,
        bool translateSentences = true,
        string? secondaryTargetLanguage = null,
        string? englishPronunciation = null) =>
        new(LookupSessionId: 0,
            PointerX: request.PointerX,
            PointerY: request.PointerY,
            SourceLanguage: sourceLanguage,
            TargetLanguage: targetLanguage,
            SelectedText: string.Empty,
            Dpi: (uint)(request.Dpi > 0 ? request.Dpi : 96))
        {
            ShellSurface = request.ShellSurface,
            TranslateSentences = translateSentences,
            SecondaryTargetLanguage = secondaryTargetLanguage,
            EnglishPronunciation = englishPronunciation
        };

    /// <summary>
    /// Nothing happens until both settings and shell exist. After that, tray input translation
    /// follows authentication, and ProductFlow derives shell state and surface from four flags.
    /// </summary>
    private void ApplySession(AuthSession session)
    {
        if (settingsViewModel is null || shell is null)
        {
            return;
        }
        settingsViewModel.RefreshAccount();
        tray?.SetInputTranslationAvailable(session.IsAuthenticated);
        // The current hook health is read from the shell before the shell state is replaced by the
        // resolved flow.
        var flow = ProductFlow.Resolve(
            session.IsAuthenticated,
            settingsViewModel.IsSetupComplete,
            settingsViewModel.LookupPaused,
            shell.State.HookHealthy);
        shell.UpdateState(flow.Shell);
        ShowSurface(flow.Surface);
    }

    /// <summary>
    /// Redirects the product surface to onboarding content when needed, then switches the window
    /// only if the resulting surface differs from the current one.
    /// </summary>
    private void ShowSurface(ProductSurface surface)
    {
        // The bundled tutorial/introduction are one-time product content shown
        // to a signed-in user before the product views.
        if (surface == ProductSurface.Product
            && sessions?.Session.IsAuthenticated == true
            && onboardingView is not null
            && onboardingTutorial?.HasUnfinishedProgress == true)
        {
            // Begin runs before the same-surface check, so it is called on every product request
            // while tutorial progress is unfinished.
            onboardingTutorial.Begin();
            surface = ProductSurface.Tutorial;
        }
        // Because the tutorial check has already changed surface to Tutorial, the Pro introduction
        // can replace only a Product surface that is still unchanged. The tutorial therefore takes
        // precedence.
        if (surface == ProductSurface.Product
            && sessions?.Session.IsAuthenticated == true
            && onboardingProView is not null
            && onboardingPro?.ShouldShow == true)
        {
            surface = ProductSurface.ProIntroduction;
        }
        if (mainWindow is null ||
            currentSurface == surface)
        {
            return;
        }
        // currentSurface is updated even when the matching view is null, so a later request for
        // the same surface does not retry.
        currentSurface = surface;
        switch (surface)
        {
            case ProductSurface.Authentication:
                if (authView is not null)
                {
                    mainWindow.ShowAuthentication(authView);
                    if (authView.ViewModel is { } loginState)
                    {
                        RecordAuthShown(loginState.Mode);
                    }
                }
                break;
            case ProductSurface.Tutorial:
                if (onboardingView is not null)
                {
                    mainWindow.ShowTutorial(onboardingView);
                }
                break;
            case ProductSurface.ProIntroduction:
                if (onboardingProView is not null)
                {
                    mainWindow.ShowTutorial(onboardingProView);
                }
                break;
            case ProductSurface.Product:
                if (homeView is not null && settingsView is not null)
                {
                    mainWindow.SetProductViews(
                        homeView, settingsView, vocabularyView,
                        reviewView);
                    // A pending tray destination is shown once, after the product views are set,
                    // and then cleared.
                    if (pendingTrayDestination is { } destination)
                    {
                        pendingTrayDestination = null;
                        mainWindow.ShowDestination(destination);
                    }
                }
                break;
        }
    }

    private static LookupApiOptions CreateApiOptions()
    {
        // A non-blank override must be an absolute URI, or the Uri constructor throws
        // UriFormatException. A blank or missing variable uses the production address.
        var overrideBaseUri =
            Environment.GetEnvironmentVariable("QUAVOLIO_API_BASE_URL");
        return LookupApiOptions.ForProduction(
            string.IsNullOrWhiteSpace(overrideBaseUri)
                ? ProductionApiBaseUri
                : new Uri(overrideBaseUri, UriKind.Absolute));
    }

    private static IUpdateService? ResolveUpdateService() =>
        CreateUpdateService(typeof(App).Assembly);

    /// <summary>
    /// Channel resolution or trust failures of these two exception types become an unavailable
    /// Stable service. Other exceptions propagate to the caller.
    /// </summary>
    internal static IUpdateService CreateUpdateService(Assembly trustAssembly)
    {
        ArgumentNullException.ThrowIfNull(trustAssembly);
        try
        {
            return CreateUpdateService(
                UpdateRuntimeTrustConfiguration.ResolveChannel(trustAssembly),
                trustAssembly);
        }
        catch (InvalidOperationException exception)
        {
            return new UnavailableUpdateService(
                UpdateChannel.Stable, exception.Message);
        }
        catch (UpdateTrustException exception)
        {
            return new UnavailableUpdateService(
                UpdateChannel.Stable, exception.Message);
        }
    }

    /// <summary>
    /// The protected Inno receipt is a hard authority. Do not fall back to an
    /// embedded development/release identity after its absence or corruption.
    /// </summary>
    internal static IUpdateService CreateUpdateService(
        Func<string?> installedChannel,
        Assembly trustAssembly)
    {
        // Reads the installed channel through a delegate. A missing or unparsable value, or any
        // exception while reading or parsing it, gives an unavailable Stable service instead of a
        // default identity.
        ArgumentNullException.ThrowIfNull(installedChannel);
        ArgumentNullException.ThrowIfNull(trustAssembly);
        UpdateChannel channel;
        try
        {
            if (!UpdateChannelExtensions.TryParse(
                installedChannel(), out channel))
            {
                return new UnavailableUpdateService(
                    UpdateChannel.Stable,
                    "The installed Inno update channel is missing or invalid.");
            }
        }
        catch (Exception exception)
        {
            return new UnavailableUpdateService(
                UpdateChannel.Stable,
                $"The installed Inno update channel is unavailable: {exception.Message}");
        }
        return CreateUpdateService(channel, trustAssembly);
    }

    /// <summary>
    /// Convenience overload that uses this app's assembly as the trust source.
    /// </summary>
    private static IUpdateService CreateUpdateService(
        UpdateChannel channel) =>
        CreateUpdateService(channel, typeof(App).Assembly);

    internal static IUpdateService CreateUpdateService(
        UpdateChannel channel,
        Assembly trustAssembly)
    {
        ArgumentNullException.ThrowIfNull(trustAssembly);
        // downloadUri is always null here, so FromAssembly receives no download address override.
        Uri? downloadUri = null;
        try
        {
            var runtimeTrust = UpdateRuntimeTrustConfiguration.FromAssembly(
                trustAssembly, channel, downloadUri: downloadUri);
            // Automatic redirects are off, so the handler does not follow redirects. The 30-minute
            // timeout applies to each request made through this client.
            var httpClient = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false
            })
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            return new InnoUpdateService(httpClient,
                runtimeTrust, channel, Program.ResolveClientVersion(),
                "BlipsAndChitz");
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or ArgumentException
                or FileNotFoundException or UpdateTrustException or UriFormatException)
        {
            // Transitional/packaged development state has no trusted release
            // identity. Preserve the native entry and make the update mode
            // deterministic rather than failing async UI construction.
            return new UnavailableUpdateService(channel, exception.Message);
        }
    }

    /// <summary>
    /// Any process architecture other than X86 or Arm64 is reported as X64.
    /// </summary>
    private static DiagnosticExportMetadata CreateDiagnosticExportMetadata(
        string clientVersion,
        bool safeMode) =>
        new(clientVersion,
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => DiagnosticArchitecture.X86,
                Architecture.Arm64 => DiagnosticArchitecture.Arm64,
                _ => DiagnosticArchitecture.X64
            },
            safeMode);

    private static void AttachStartupMilestones(
        IStartupHealthStore store,
        IDiagnosticSink diagnosticSink,
        QuavoLioEventSource eventSource)
    {
        // Only the concrete StartupHealthStore exposes Transitioned. Any other store gets no
        // startup milestones.
        if (store is not StartupHealthStore concreteStore)
        {
            return;
        }
        // The handler writes one milestone for each transition, with zero duration. A transition
        // kind other than Ready or Healthy throws ArgumentOutOfRangeException inside the handler
        // when the event is raised.
        concreteStore.Transitioned += transition =>
            diagnosticSink.Write(new MilestoneDiagnostic(
                transition.TimestampUtc,
                DiagnosticSeverity.Information,
                eventSource.LaunchId,
                eventSource.SessionId,
                transition.Kind switch
                {
                    StartupHealthTransitionKind.Ready =>
                        DiagnosticMilestoneKind.ReadinessMade,
                    StartupHealthTransitionKind.Healthy =>
                        DiagnosticMilestoneKind.StartupHealthy,
                    _ => throw new ArgumentOutOfRangeException(nameof(transition))
                },
                StartQpc: 0,
                EndQpc: transition.QpcTimestamp,
                QpcFrequency: transition.QpcFrequency,
                DurationMicroseconds: 0,
                Subsystem: DiagnosticMilestoneSubsystem.Startup,
                Outcome: DiagnosticMilestoneOutcome.Success));
    }

    /// <summary>
    /// Probe mode: open the real result popup, let it lay out, then exit.
    /// An open failure exits non-zero.
    /// </summary>
    [SuppressMessage("Reliability", "CA2007:Do not directly await a Task", Justification = "WinUI probe window takes an explicit dispatcher context, not ConfigureAwait.")]
    private static async Task RunAccessibleWindowProbeAsync()
    {
        // Builds a success result with fixed sample text so the real popup has content to lay out.
        var window = new AccessibleResultWindow(
            AccessibleResultViewModel.Success("hello", "你好", null, null),
            true, null);
        // The window is shown with a zero handle. Whether it opened is kept for the exit code.
        var opened = window.TryShow(nint.Zero);
        // ConfigureAwait(true) keeps execution on the UI context so the window can be closed on
        // its own thread.
        await Task.Delay(100).ConfigureAwait(true);
        window.Close();
        await Task.Delay(100).ConfigureAwait(true);
        // The exit code is 0 only when the window opened and its view model is no longer visible
        // after Close. Every other case exits with 1.
        Environment.Exit(opened && !window.ViewModel.IsVisible ? 0 : 1);
    }
}
