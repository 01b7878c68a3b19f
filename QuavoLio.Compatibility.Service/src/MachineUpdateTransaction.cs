/*
 * Stages one machine update package at a time. Begin refuses work unless the offered version is
 * newer and nothing else is in flight, then opens a staging file. Append writes chunks strictly in
 * order and hashes them as they arrive. CommitAsync checks the full length and SHA-256 under the
 * lock, then verifies and extracts outside it before handing the result to the optional scheduler.
 * All shared state sits behind gate, every call after Begin must come from the same caller, and
 * idle transactions are dropped lazily on the next call.
 */
using System.IO;
using System.Security.Cryptography;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Service;

internal interface IMachineUpdateTransaction
{
    bool Begin(CompatibilityCaller caller, MachineUpdateBegin begin);
    bool Append(CompatibilityCaller caller, MachineUpdateAppend append);
    Task<bool> CommitAsync(CompatibilityCaller caller, Guid transactionId, CancellationToken cancellationToken);
    bool Cancel(CompatibilityCaller caller, Guid transactionId);
}

internal sealed class MachineUpdateTransaction : IMachineUpdateTransaction, IDisposable
{
    /// <summary>
    /// Checked only by ExpireStaleTransaction at the start of Begin, Append and CommitAsync, so
    /// nothing times out between calls and a committing transaction never expires.
    /// </summary>
    private static readonly TimeSpan MaximumIdle = TimeSpan.FromMinutes(5);
    private readonly MachineUpdateStagingStore store;
    private readonly IMachineUpdatePackageVerifier verifier;
    private readonly Func<MachineVersion> getCurrentVersion;
    private readonly IMachineUpdateCommitScheduler? commitScheduler;
    private readonly Func<DateTimeOffset> clock;
    private readonly object gate = new();
    /// <summary>
    /// The single transaction in progress, or null when idle; read and written only under gate.
    /// </summary>
    private ActiveTransaction? active;

    public MachineUpdateTransaction(
        MachineUpdateStagingStore store,
        IMachineUpdatePackageVerifier verifier,
        Func<MachineVersion> getCurrentVersion,
        Func<DateTimeOffset>? clock = null,
        IMachineUpdateCommitScheduler? commitScheduler = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        this.getCurrentVersion = getCurrentVersion ?? throw new ArgumentNullException(nameof(getCurrentVersion));
        // The clock drives idle expiry, and it defaults to UTC now when none is injected.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.commitScheduler = commitScheduler;
    }

    public bool HasActiveTransaction
    {
        get
        {
            lock (gate) return active is not null;
        }
    }

    /// <summary>
    /// Set only after a successful commit; nothing in this class clears it.
    /// </summary>
    public string? CommittedDirectory { get; private set; }

    public bool Begin(CompatibilityCaller caller, MachineUpdateBegin begin)
    {
        lock (gate)
        {
            ExpireStaleTransaction();
            // Rejects the begin if another transaction or a scheduled commit exists, or if the
            // offered version is not strictly newer than the installed one; equal versions return
            // false.
            if (active is not null ||
                commitScheduler?.HasPendingCommit == true ||
                begin.Version.CompareTo(getCurrentVersion()) <= 0) return false;
            MachineUpdateStagingLocation? location = null;
            try
            {
                // Encoding runs only as validation and its result is discarded. A malformed begin
                // throws CompatibilityProtocolException into the catch below.
                _ = MachineUpdatePayloadCodec.EncodeBegin(begin);
                location = store.Create();
                // CreateNew fails if the package file already exists, and WriteThrough asks the OS
                // to write through its cache.
                FileStream stream = new(location.PackagePath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 64 * 1024, FileOptions.WriteThrough);
                active = new ActiveTransaction(caller, begin, location, stream,
                    IncrementalHash.CreateHash(HashAlgorithmName.SHA256), clock());
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                MachineUpdateException or CompatibilityProtocolException)
            {
                // location is still null if validation or store creation failed, so only a staging
                // area that was actually created gets deleted.
                if (location is not null) store.Delete(location);
                return false;
            }
        }
    }

    public bool Append(CompatibilityCaller caller, MachineUpdateAppend append)
    {
        lock (gate)
        {
            ExpireStaleTransaction();
            // Chunks must arrive contiguously: the offset must equal the bytes already written and
            // the chunk must fit the remaining declared length. For example, with PackageLength
            // 100 and 60 bytes written, a 50-byte chunk at offset 60 is rejected because 50 > 40.
            if (!TryGetActive(caller, append.TransactionId, out ActiveTransaction? transaction) ||
                transaction!.IsCommitting || append.Offset != transaction.BytesWritten ||
                append.Bytes.Length > transaction.Begin.PackageLength - transaction.BytesWritten) return false;
            try
            {
                _ = MachineUpdatePayloadCodec.EncodeAppend(append);
                // The file write and the hash update happen together, so the digest covers exactly
                // the bytes sent to the file.
                transaction.Stream.Write(append.Bytes);
                transaction.Hash.AppendData(append.Bytes);
                transaction.BytesWritten += append.Bytes.Length;
                transaction.LastActivityUtc = clock();
                return true;
            }
            catch (Exception exception) when (exception is IOException or CompatibilityProtocolException)
            {
                // A failed chunk abandons the whole transaction and deletes its staging area
                // instead of allowing a retry.
                CancelActive();
                return false;
            }
        }
    }

    public async Task<bool> CommitAsync(CompatibilityCaller caller, Guid transactionId, CancellationToken cancellationToken)
    {
        ActiveTransaction transaction;
        lock (gate)
        {
            ExpireStaleTransaction();
            // Commit requires the declared length to be reached exactly and no commit already
            // running.
            if (!TryGetActive(caller, transactionId, out ActiveTransaction? current) || current!.IsCommitting ||
                current.BytesWritten != current.Begin.PackageLength) return false;
            transaction = current;
            // The transaction is marked as committing while the lock is still held, so Append,
            // Cancel and expiry leave it alone during the unlocked verification below.
            transaction.IsCommitting = true;
            try
            {
                // The stream is flushed and closed here so the package is complete on disk before
                // the verifier reads it.
                transaction.Stream.Flush(flushToDisk: true);
                transaction.Stream.Dispose();
                byte[] digest = transaction.Hash.GetHashAndReset();
                transaction.Hash.Dispose();
                // Compares the computed digest with the hash from Begin in constant time. The
                // stream and hash are already disposed, hence disposeResources: false.
                if (!CryptographicOperations.FixedTimeEquals(digest, transaction.Begin.Sha256))
                {
                    CancelActive(disposeResources: false);
                    return false;
                }
            }
            catch (IOException)
            {
                // Disposes fully because the failure may have happened before the stream and hash
                // were released.
                CancelActive();
                return false;
            }
        }

        try
        {
            // Runs outside the lock so other calls are not blocked, and the installed version is
            // read again at this point.
            await verifier.VerifyAndExtractAsync(transaction.Location.PackagePath, transaction.Location.ExtractionPath,
                transaction.Begin, getCurrentVersion(), cancellationToken).ConfigureAwait(false);
            lock (gate)
            {
                // If Dispose cleared or replaced the active transaction during verification, the
                // result is discarded.
                if (!ReferenceEquals(active, transaction)) return false;
                // Once a commit is scheduled, its pending state makes Begin refuse new
                // transactions.
                commitScheduler?.Schedule(transaction.Begin, transaction.Location);
                CommittedDirectory = transaction.Location.DirectoryPath;
                active = null;
                return true;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation deletes the staging area and rethrows, while a verification failure
            // below returns false instead.
            lock (gate) if (ReferenceEquals(active, transaction)) CancelActive(disposeResources: false);
            throw;
        }
        catch (MachineUpdateException)
        {
            lock (gate) if (ReferenceEquals(active, transaction)) CancelActive(disposeResources: false);
            return false;
        }
    }

    public bool Cancel(CompatibilityCaller caller, Guid transactionId)
    {
        lock (gate)
        {
            // A commit in progress cannot be cancelled, and unlike the other entry points this one
            // does not run expiry first.
            if (!TryGetActive(caller, transactionId, out ActiveTransaction? transaction) || transaction!.IsCommitting)
                return false;
            CancelActive();
            return true;
        }
    }

    public void Dispose()
    {
        // Drops any active transaction, including one mid-commit, whose verification result is
        // then ignored.
        lock (gate) CancelActive();
    }

    /// <summary>
    /// A transaction belongs to the caller that began it: the transaction id, process id, session
    /// id and user SID (compared ordinally) must all match. The out value is set even when false is
    /// returned, so callers use it only after true.
    /// </summary>
    private bool TryGetActive(CompatibilityCaller caller, Guid transactionId, out ActiveTransaction? transaction)
    {
        transaction = active;
        return active is not null && active.Begin.TransactionId == transactionId &&
               active.Caller.ProcessId == caller.ProcessId && active.Caller.SessionId == caller.SessionId &&
               active.Caller.UserSid.Equals(caller.UserSid, StringComparison.Ordinal);
    }

    private void ExpireStaleTransaction()
    {
        // The comparison is strict: an idle gap of exactly five minutes survives, but five minutes
        // and one second cancels.
        if (active is { IsCommitting: false } current && clock() - current.LastActivityUtc > MaximumIdle)
            CancelActive();
    }

    /// <summary>
    /// Clears active first, then releases resources and deletes the staging files. Callers pass
    /// false when commit has already disposed the stream and hash.
    /// </summary>
    private void CancelActive(bool disposeResources = true)
    {
        ActiveTransaction? current = active;
        active = null;
        if (current is null) return;
        if (disposeResources)
        {
            current.Stream.Dispose();
            current.Hash.Dispose();
        }
        store.Delete(current.Location);
    }

    /// <summary>
    /// Per-transaction state; the settable members change only under the owning instance's gate.
    /// </summary>
    private sealed class ActiveTransaction
    {
        public ActiveTransaction(
            CompatibilityCaller caller, MachineUpdateBegin begin, MachineUpdateStagingLocation location,
            FileStream stream, IncrementalHash hash, DateTimeOffset lastActivityUtc)
        {
            Caller = caller;
            Begin = begin;
            Location = location;
            Stream = stream;
            Hash = hash;
            LastActivityUtc = lastActivityUtc;
        }

        public CompatibilityCaller Caller { get; }
        public MachineUpdateBegin Begin { get; }
        public MachineUpdateStagingLocation Location { get; }
        public FileStream Stream { get; }
        public IncrementalHash Hash { get; }
        public long BytesWritten { get; set; }
        public DateTimeOffset LastActivityUtc { get; set; }
        public bool IsCommitting { get; set; }
    }
}
