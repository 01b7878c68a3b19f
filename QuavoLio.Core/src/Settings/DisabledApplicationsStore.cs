/*
 * Keeps a list of disabled applications in memory and mirrors it in a versioned JSON file.
 * LoadAsync reads and checks the file, while AddAsync, RemoveAsync and ResetWithBackupAsync all go
 * through MutateAsync, which builds the next list, writes it and only then swaps it in. Loads and
 * edits take turns on one semaphore, so the file and the list change together. A failed read
 * blocks every edit except a reset, and Changed is raised after each load and each write that went
 * through.
 */
using System.Text.Json;

namespace QuavoLio.Core.Settings;

public sealed class DisabledApplicationsStore
{
    private readonly string path;
    /// <summary>
    /// Receives the full path, the JSON text and the token; it is replaced by a caller-supplied
    /// delegate when one is given.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task> write;
    /// <summary>
    /// A single permit makes loads and mutations take turns, so one call's read-modify-write cannot
    /// overlap another's.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IReadOnlyList<DisabledApplication> applications = Array.Empty<DisabledApplication>();

    public DisabledApplicationsStore(
        string path,
        Func<string, string, CancellationToken, Task>? write = null)
    {
        // Resolved once, so a later change of the working directory cannot move the target file.
        this.path = Path.GetFullPath(path);
        this.write = write ?? WriteAtomicallyAsync;
    }

    public IReadOnlyList<DisabledApplication> Applications => applications;
    public bool ReadFailed { get; private set; }
    public event Action? Changed;

    public async Task LoadAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var text = await File.ReadAllTextAsync(path, token).ConfigureAwait(false);
            var document = JsonSerializer.Deserialize<Document>(text)
                ?? throw new JsonException("Invalid application rules document.");
            // Only version 1 is accepted, and the 500-entry cap matches the one Normalize
            // enforces.
            if (document.Version != 1 || document.Applications is null || document.Applications.Length > 500)
            {
                throw new JsonException("Invalid application rules document.");
            }
            applications = Array.AsReadOnly(Normalize(document.Applications));
            ReadFailed = false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder counts as an empty list, not as a failed read.
            applications = Array.Empty<DisabledApplication>();
            ReadFailed = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // Bad content, including an ArgumentException from Normalize, empties the list and
            // sets ReadFailed, which blocks Add and Remove until a reset.
            applications = Array.Empty<DisabledApplication>();
            ReadFailed = true;
        }
        finally { gate.Release(); }
        // Raised after the gate is released, so a handler that calls back into the store does not
        // wait on a permit this call still holds.
        Changed?.Invoke();
    }

    public Task AddAsync(
        IEnumerable<DisabledApplication> additions,
        CancellationToken token = default)
    {
        // Additions are checked before the gate is taken, so invalid input throws without touching
        // the file; the merge with existing entries is normalized again inside the gate.
        var normalized = Normalize(additions);
        return MutateAsync(
            existing => Normalize(existing.Concat(normalized)),
            reset: false,
            token);
    }

    public Task RemoveAsync(string identity, CancellationToken token = default)
        => MutateAsync(
            existing => existing
                .Where(app => !StringComparer.OrdinalIgnoreCase.Equals(app.Identity, identity))
                .ToArray(),
            reset: false,
            token);

    public Task ResetWithBackupAsync(CancellationToken token = default)
        => MutateAsync(_ => Array.Empty<DisabledApplication>(), reset: true, token);

    private async Task MutateAsync(
        Func<IReadOnlyList<DisabledApplication>, DisabledApplication[]> update,
        bool reset,
        CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // After a failed read only a reset may write, so an edit cannot replace the unreadable
            // file with an edit of an empty list.
            if (ReadFailed && !reset)
            {
                throw new IOException("Restore the unreadable application list before editing it.");
            }
            var next = update(applications);
            // An unchanged result skips both the write and the Changed event.
            if (!reset && applications.SequenceEqual(next))
            {
                return;
            }
            if (reset && File.Exists(path))
            {
                // The old file is copied to a uniquely named sibling before it is overwritten with
                // an empty list.
                File.Copy(path, $"{path}.backup-{Guid.NewGuid():N}");
            }
            await write(path, JsonSerializer.Serialize(new Document(1, next)), token)
                .ConfigureAwait(false);
            // State is updated only after the write succeeds; if it throws, the list and
            // ReadFailed keep their earlier values.
            applications = Array.AsReadOnly(next);
            ReadFailed = false;
        }
        finally { gate.Release(); }
        Changed?.Invoke();
    }

    private static DisabledApplication[] Normalize(IEnumerable<DisabledApplication> values)
    {
        var result = new List<DisabledApplication>();
        foreach (var value in values)
        {
            // Any invalid entry rejects the whole batch. An entry needs a fully qualified .exe
            // path of at most 32767 characters, a non-blank display name of at most 256 characters
            // and an optional id of at most 256.
            if (value is null ||
                !Path.IsPathFullyQualified(value.ExecutablePath) ||
                !string.Equals(
                    Path.GetExtension(value.ExecutablePath),
                    ".exe",
                    StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(value.DisplayName) ||
                value.DisplayName.Length > 256 ||
                value.ExecutablePath.Length > 32767 ||
                value.ApplicationId?.Length > 256)
            {
                throw new ArgumentException("Invalid application identity.");
            }
            var normalized = value with
            {
                ExecutablePath = Path.GetFullPath(value.ExecutablePath),
                DisplayName = value.DisplayName.Trim(),
            };
            var index = normalized.ApplicationId is { Length: > 0 }
                ? result.FindIndex(app =>
                    StringComparer.OrdinalIgnoreCase.Equals(
                        app.ApplicationId,
                        normalized.ApplicationId))
                : -1;
            if (index < 0)
            {
                index = result.FindIndex(app => app.Matches(normalized));
            }
            if (index < 0)
            {
                result.Add(normalized);
            }
            else if (normalized.ApplicationId is { Length: > 0 } || result[index].ApplicationId is not { Length: > 0 })
            {
                result[index] = normalized;
            }
            if (normalized.ApplicationId is { Length: > 0 })
            {
                // Example: an id-less C:\A\a.exe entry followed by an entry with an id and the
                // same path ends as the id entry alone.
                result.RemoveAll(app =>
                    app.ApplicationId is not { Length: > 0 } &&
                    StringComparer.OrdinalIgnoreCase.Equals(
                        app.ExecutablePath,
                        normalized.ExecutablePath));
            }
            // Checked after each entry, so oversized input fails as soon as it passes 500.
            if (result.Count > 500)
            {
                throw new ArgumentException("Too many application rules.");
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Writes to a unique temporary file next to the target, then moves it over the target, so the
    /// target is replaced by one move rather than rewritten in place.
    /// </summary>
    private static async Task WriteAtomicallyAsync(
        string path,
        string json,
        CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = $"{path}.tmp-{Guid.NewGuid():N}";
        try
        {
            await File.WriteAllTextAsync(temporary, json, token).ConfigureAwait(false);
            // A cancelled write leaves the target untouched, and the finally block deletes the
            // leftover temporary file.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Defines the persisted JSON shape, and its version is always written as 1.
    /// </summary>
    private sealed record Document(int Version, DisabledApplication[] Applications);
}
