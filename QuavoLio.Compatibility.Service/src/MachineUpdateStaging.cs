/*
 * Gives each machine update its own staging folder under the protected root, and records a
 * verified staged update as a pending transaction for the protected updater. The store makes a
 * folder named by a new GUID, with fixed package and payload paths inside it, and deletes that
 * folder recursively when asked. The scheduler writes one pending record that pairs the begin
 * message's transaction id, version and runtime range with the location's staging id.
 */
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Service;

/// <summary>One staged update: the uploaded package and the folder that its verified payload is extracted to.</summary>
internal sealed record MachineUpdateStagingLocation(Guid StagingId, string DirectoryPath, string PackagePath, string ExtractionPath);

/// <summary>Staging folders under the protected root, one a transaction.</summary>
internal sealed class MachineUpdateStagingStore
{
    private readonly string root;

    public MachineUpdateStagingStore()
        : this(Path.Combine(CompatibilityPathPolicy.ProtectedRoot, "Staging"))
    {
    }

    /// <summary>
    /// Lets a caller choose another root folder; the public constructor uses the Staging folder
    /// under the protected root.
    /// </summary>
    internal MachineUpdateStagingStore(string root) => this.root = root;

    public MachineUpdateStagingLocation Create()
    {
        var stagingId = Guid.NewGuid();
        // The "N" format writes the GUID as 32 hex digits without hyphens, so every staging folder
        // gets a fresh name with no separators.
        var directory = Path.Combine(root, stagingId.ToString("N"));
        Directory.CreateDirectory(directory);
        // Only the folder is created here; the package and payload paths are names for later
        // writers and do not exist yet.
        return new MachineUpdateStagingLocation(stagingId, directory, Path.Combine(directory, "package.zip"), Path.Combine(directory, "payload"));
    }

    public void Delete(MachineUpdateStagingLocation location)
    {
        // Deletion is best effort: an IOException or UnauthorizedAccessException leaves the folder
        // behind without an error, while any other exception still propagates.
        try
        {
            if (Directory.Exists(location.DirectoryPath)) Directory.Delete(location.DirectoryPath, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

internal interface IMachineUpdateCommitScheduler
{
    bool HasPendingCommit { get; }
    void Schedule(MachineUpdateBegin begin, MachineUpdateStagingLocation location);
}

/// <summary>Records a verified staged update as the pending transaction that the protected updater commits.</summary>
internal sealed class MachineUpdateCommitScheduler : IMachineUpdateCommitScheduler
{
    private readonly ProtectedUpdateTransactionStore store = new();

    /// <summary>
    /// True whenever the store reads back any pending record, whichever scheduler instance wrote
    /// it.
    /// </summary>
    public bool HasPendingCommit => store.ReadAnyPending() is not null;

    /// <summary>
    /// Each scheduling fills the record's third field with a new GUID; every other field comes
    /// straight from the begin message and the location.
    /// </summary>
    public void Schedule(MachineUpdateBegin begin, MachineUpdateStagingLocation location) =>
        store.WritePending(new ProtectedUpdateTransactionRecord(
            begin.TransactionId,
            location.StagingId,
            Guid.NewGuid(),
            begin.Version,
            begin.MinimumRuntimeRevision,
            begin.MaximumRuntimeRevision));
}
