/*
 * Runs add, remove and reset edits against a DisabledApplicationsStore one at a time and turns
 * each into an ApplicationEditResult. Each public method checks that the editor is idle, sets the
 * rejected list and hands an Edit to ExecuteAsync. ExecuteAsync saves, fills in counts for
 * additions and records LastResult. An edit that fails with an I/O, access or argument error is
 * kept in pending so that RetryAsync can run it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuavoLio.Core.Settings;

public sealed class DisabledApplicationsEditor
{
    private DisabledApplicationsStore store;
    /// <summary>
    /// Holds the last edit that failed with a retryable error, and is cleared after any successful
    /// save.
    /// </summary>
    private Edit? pending;

    public DisabledApplicationsEditor(DisabledApplicationsStore store)
    {
        this.store = store;
        RejectedFiles = Array.Empty<RejectedApplication>();
    }

    public IReadOnlyList<RejectedApplication> RejectedFiles { get; private set; }
    public ApplicationEditResult? LastResult { get; private set; }
    public bool CanRetry => pending is not null;
    public bool IsBusy { get; private set; }

    public Task<ApplicationEditResult> AddAsync(
        IEnumerable<DisabledApplication> values,
        IEnumerable<RejectedApplication> rejected,
        CancellationToken token = default)
    {
        EnsureIdle();
        var additions = values.ToArray();
        RejectedFiles = Array.AsReadOnly(rejected.ToArray());
        if (additions.Length == 0)
        {
            // With nothing to add, an edit awaiting retry keeps its last result instead of being
            // replaced by NoChanges, and pending is left as it is.
            var result = LastResult = pending is not null && LastResult is not null
                ? LastResult
                : new ApplicationEditResult(ApplicationEditStatus.NoChanges, ApplicationEditKind.Add);
            return Task.FromResult(result);
        }

        var first = additions[0];
        return ExecuteAsync(
            new Edit(
                ct => store.AddAsync(additions, ct),
                new ApplicationEditResult(
                    ApplicationEditStatus.Saved,
                    ApplicationEditKind.Add,
                    first.DisplayName,
                    first.Identity,
                    AlreadyPresent: store.Applications.Any(app => app.Matches(first)),
                    AddedCount: 0,
                    DuplicateCount: 0,
                    RejectedCount: 0),
                RejectedFiles,
                additions),
            token);
    }

    public Task<ApplicationEditResult> RemoveAsync(
        DisabledApplication application,
        CancellationToken token = default)
    {
        EnsureIdle();
        RejectedFiles = Array.Empty<RejectedApplication>();
        return ExecuteAsync(
            new Edit(
                ct => store.RemoveAsync(application.Identity, ct),
                new ApplicationEditResult(
                    ApplicationEditStatus.Saved,
                    ApplicationEditKind.Remove,
                    application.DisplayName),
                Array.Empty<RejectedApplication>()),
            token);
    }

    public Task<ApplicationEditResult> ResetAsync(CancellationToken token = default)
    {
        EnsureIdle();
        RejectedFiles = Array.Empty<RejectedApplication>();
        return ExecuteAsync(
            new Edit(
                store.ResetWithBackupAsync,
                new ApplicationEditResult(
                    ApplicationEditStatus.Saved,
                    ApplicationEditKind.Reset),
                Array.Empty<RejectedApplication>()),
            token);
    }

    /// <summary>
    /// Without a pending edit nothing runs, and the last result or a NoChanges add result is
    /// returned.
    /// </summary>
    public Task<ApplicationEditResult> RetryAsync(CancellationToken token = default)
        => pending is { } edit
            ? ExecuteAsync(edit, token)
            : Task.FromResult(LastResult ?? new ApplicationEditResult(
                ApplicationEditStatus.NoChanges,
                ApplicationEditKind.Add));

    private async Task<ApplicationEditResult> ExecuteAsync(Edit edit, CancellationToken token)
    {
        EnsureIdle();
        // Set before the first await, so a second call made while the save is running fails in
        // EnsureIdle.
        IsBusy = true;
        // On retry, this restores the rejected files of the original edit.
        RejectedFiles = edit.Rejected;
        try
        {
            // Snapshot taken before saving, so that new entries can be counted afterward.
            var before = store.Applications.ToArray();
            await edit.Save(token).ConfigureAwait(false);
            pending = null;
            if (edit.Additions is { Length: > 0 })
            {
                // For example, if three additions leave the store with two entries that match
                // nothing in the snapshot, AddedCount is 2 and DuplicateCount is 1.
                var added = store.Applications.Count(app => !before.Any(previous => previous.Matches(app)));
                return LastResult = edit.Result with
                {
                    FocusIdentity = store.Applications.FirstOrDefault(
                        app => app.Matches(edit.Additions[0]))?.Identity,
                    AddedCount = added,
                    DuplicateCount = Math.Max(0, edit.Additions.Length - added),
                    RejectedCount = edit.Rejected.Count,
                };
            }

            return LastResult = edit.Result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return LastResult = edit.Result with { Status = ApplicationEditStatus.Cancelled };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            pending = edit;
            return LastResult = edit.Result with { Status = ApplicationEditStatus.Failed };
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void EnsureIdle()
    {
        if (IsBusy)
        {
            throw new InvalidOperationException("An application edit is already in progress.");
        }
    }

    /// <summary>
    /// Bundles the save delegate, the result template that ExecuteAsync completes, the rejected
    /// files, and the additions used for counting.
    /// </summary>
    private sealed record Edit(
        Func<CancellationToken, Task> Save,
        ApplicationEditResult Result,
        IReadOnlyList<RejectedApplication> Rejected,
        DisabledApplication[]? Additions = null);
}
