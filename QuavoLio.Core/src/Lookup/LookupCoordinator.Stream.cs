using QuavoLio.Core.Diagnostics;

namespace QuavoLio.Core.Lookup;

public sealed partial class LookupCoordinator
{
    /// <summary>
    /// Streams one lookup: Loading, then Streaming while visible fields arrive, then the completion
    /// or a failure. Work for a generation that is no longer current is dropped.
    /// </summary>
    async Task RunLookupAsync(LookupRequest request, CancellationToken token, long started, long captureMicroseconds)
    {
        var context = request.Context;
        var generation = context.Generation;
        var accumulator = new FieldDeltaAccumulator();
        string? detectedLanguageName = null;
        string? detectedLanguageCode = null;
        var firstSseObserved = false;
        long firstSseMicroseconds = 0;
        var firstTokenObserved = false;
        long firstTokenMicroseconds = 0;
        try
        {
            await ShowAsync(new LookupState(generation, LookupStatus.Loading, context, request.Capture, null, null, null), token);
            await foreach (var item in lookupClient.StreamLookupAsync(request, token).WithCancellation(token))
            {
                if (!IsCurrent(generation))
                {
                    return;
                }
                if (!firstSseObserved)
                {
                    firstSseObserved = true;
                    firstSseMicroseconds = ElapsedMicroseconds(started);
                }
                switch (item)
                {
                    case LookupFieldDelta delta:
                        accumulator.Apply(delta);
                        if (!accumulator.HasVisibleContent(context.TranslateSentences))
                        {
                            break;
                        }
                        if (!firstTokenObserved)
                        {
                            firstTokenObserved = true;
                            firstTokenMicroseconds = ElapsedMicroseconds(started);
                        }
                        await ShowAsync(new LookupState(generation, LookupStatus.Streaming, context, request.Capture, accumulator.Snapshot, null, null)
                        {
                            DetectedLanguageName = detectedLanguageName
                        }, token);
                        break;
                    case LookupLanguage language:
                        detectedLanguageName = NonBlank(language.Name) ?? detectedLanguageName;
                        detectedLanguageCode = NonBlank(language.Code) ?? detectedLanguageCode;
                        break;
                    case LookupCompleted completed:
                        var response = CompleteEntryFromFields(completed.Response, accumulator.Snapshot, detectedLanguageName, detectedLanguageCode);
                        await PublishCompletionAsync(request, accumulator, response, detectedLanguageName, token);
                        RecordLookupResult(AnalyticsForCompletion(response, context.TargetLanguage, detectedLanguageName, started,
                            firstTokenObserved, firstTokenMicroseconds, firstSseObserved, firstSseMicroseconds));
                        var failed = !string.IsNullOrWhiteSpace(response.Error);
                        WriteTerminalDiagnostics(generation, request.Capture.Provider, context.Dpi, captureMicroseconds, firstTokenMicroseconds, started,
                            failed ? DiagnosticOutcome.Failed : DiagnosticOutcome.Succeeded,
                            failed ? ErrorCategory(CompletedFailure(response.Error!)) : DiagnosticErrorCategory.None);
                        return;
                    case LookupError error:
                        await FailAsync(error.Failure);
                        return;
                }
                if (item is LookupStreamDone)
                {
                    break;
                }
            }
            // Done, or the end of the stream, before a completion: the lookup was cut short.
            await FailAsync(new LookupFailure(LookupFailureKind.Interrupted, "lookup_stream_ended",
                "The lookup stream ended before it completed.", true));
        }
        catch (LookupException ex)
        {
            await FailAsync((ex.Failure ?? new LookupFailure(ex.Kind, "lookup_" + ex.Kind.ToString().ToLowerInvariant(), ex.Message, IsRetryable(ex.Kind)))
                with { RetryAfterSeconds = ex.RetryAfterSeconds ?? ex.Failure?.RetryAfterSeconds });
        }
        catch (LookupProtocolException ex)
        {
            await FailAsync(new LookupFailure(LookupFailureKind.Protocol, "lookup_protocol", ex.Message, false));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested && !IsCurrent(generation))
        {
            // A newer lookup, a retry or a close replaced this one.
        }

        async ValueTask FailAsync(LookupFailure failure)
        {
            if (!IsCurrent(generation))
            {
                return;
            }
            await PublishFailureAsync(request, accumulator.Snapshot, failure, detectedLanguageName, token);
            PreserveOrReleaseRetry(generation, failure);
            var outcome = Outcome(failure);
            WriteMilestone(DiagnosticMilestoneKind.LookupCompleted, generation, DiagnosticMilestoneSubsystem.Network, MilestoneOutcome(outcome));
            RecordLookupResult(context.TargetLanguage, detectedLanguageName, AnalyticsStatus(failure), AnalyticsErrorCode(failure), started,
                firstTokenObserved, firstTokenMicroseconds, firstSseObserved, firstSseMicroseconds);
            WriteTerminalDiagnostics(generation, request.Capture.Provider, context.Dpi, captureMicroseconds, firstTokenMicroseconds, started,
                outcome, ErrorCategory(failure));
        }
    }
}
