/*
 * Opens a zip update package and requires its members to be exactly the manifest, the signature
 * and one entry per allowlisted payload file. It checks the detached manifest signature through
 * the trust verifier before parsing the manifest, then checks the manifest metadata against the
 * begin request and the current version. Only then does it stream each manifest file into a new
 * extraction root, checking each file's length and SHA-256, and .exe or .dll files must also pass
 * the trust verifier's code check. Once the root exists, any validation, cancellation or I/O
 * failure deletes it, and I/O-style failures are rethrown as MachineUpdateException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Platform;

/// <summary>
/// Verifies detached manifest authenticity before archive extraction and the complete extracted
/// tree before installation promotion. It extracts a new root and never mutates the live install.
/// </summary>
public sealed class MachineUpdatePackageVerifier : IMachineUpdatePackageVerifier
{
    public const string ManifestName = "machine-update.json";
    public const string SignatureName = "machine-update.p7s";

    /// <summary>
    /// Cap on the sum of declared payload file lengths: 536870912 is 512 × 1024 × 1024 bytes.
    /// ValidatePayloadSet checks it before any payload is extracted.
    /// </summary>
    private const long MaximumPayloadBytes = 536870912L;
    /// <summary>
    /// The runtime revision this build speaks; the begin request's runtime revision range must
    /// contain it.
    /// </summary>
    private const int SupportedRuntimeRevision = RuntimeProtocol.Version;

    /// <summary>
    /// Payload paths relative to the payload/ prefix that every package must carry, compared
    /// case-insensitively.
    /// </summary>
    private readonly HashSet<string> requiredPayloadFiles;
    private readonly IMachineUpdateTrustVerifier trust;

    /// <summary>
    /// Default wiring: the protected payload allowlist and the standard trust verifier.
    /// </summary>
    public MachineUpdatePackageVerifier()
        : this(ProtectedPayloadAllowlist.FileNames, new MachineUpdateTrustVerifier())
    {
    }

    internal MachineUpdatePackageVerifier(
        IEnumerable<string> requiredPayloadFiles,
        IMachineUpdateTrustVerifier trust)
    {
        // The set ignores case, so allowlist entries that differ only in case collapse and Count
        // gives the number of distinct paths.
        this.requiredPayloadFiles = new HashSet<string>(
            requiredPayloadFiles ?? throw new ArgumentNullException(nameof(requiredPayloadFiles)),
            StringComparer.OrdinalIgnoreCase);
        this.trust = trust ?? throw new ArgumentNullException(nameof(trust));
        // An empty allowlist, or any rooted, backslashed or dot-segment path in it, is rejected
        // here, so every archive name built from it as payload/ plus the path is canonical too.
        if (this.requiredPayloadFiles.Count == 0 ||
            this.requiredPayloadFiles.Any(path => !IsCanonicalRelativePath(path)))
        {
            throw new ArgumentException(
                "The machine update payload allowlist is invalid.",
                nameof(requiredPayloadFiles));
        }
    }

    /// <summary>
    /// The signature is checked against the raw manifest bytes before ParseCanonical reads them,
    /// and all metadata and payload-set checks run before the extraction root is created, so a
    /// package rejected at that stage leaves nothing on disk.
    /// </summary>
    public async Task VerifyAndExtractAsync(
        string packagePath,
        string extractionRoot,
        MachineUpdateBegin begin,
        MachineVersion currentVersion,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(extractionRoot);
        // Set only after this call creates the root, so cleanup deletes only a directory that this
        // run made.
        var created = false;
        try
        {
            using var archive = ZipFile.OpenRead(packagePath);
            // Throws unless the member count and the two metadata names match, so the manifest and
            // signature indexers below always find their entries.
            var entries = ReadExactEntries(archive);
            var manifestBytes = await ReadBoundedAsync(
                entries[ManifestName],
                MachineUpdateProtocol.MaximumManifestBytes,
                cancellationToken).ConfigureAwait(false);
            var signatureBytes = await ReadBoundedAsync(
                entries[SignatureName],
                MachineUpdateProtocol.MaximumSignatureBytes,
                cancellationToken).ConfigureAwait(false);
            // The signature covers the exact manifest bytes, so verification comes before parsing,
            // and a failure here is thrown before any directory exists.
            if (!trust.VerifyManifest(manifestBytes, signatureBytes, begin.Channel))
            {
                throw new MachineUpdateException("The machine update manifest signature is invalid.");
            }

            var manifest = MachineUpdateManifest.ParseCanonical(manifestBytes);
            ValidateManifest(manifest, begin, currentVersion);
            ValidatePayloadSet(manifest, entries);
            // An existing directory is refused, so files from an earlier attempt are never mixed
            // into this run or deleted by it.
            if (Directory.Exists(extractionRoot))
            {
                throw new MachineUpdateException("The machine update extraction directory already exists.");
            }

            Directory.CreateDirectory(extractionRoot);
            created = true;
            // Files are written one at a time in manifest order. If one fails partway, the catch
            // handlers remove the files already written along with the whole root.
            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // GetExtractionPath checks containment again after normalizing the path, in
                // addition to the canonical-path checks already applied.
                var destination = GetExtractionPath(extractionRoot, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await ExtractVerifiedAsync(
                    entries["payload/" + file.Path],
                    destination,
                    file,
                    cancellationToken).ConfigureAwait(false);
                // The code check runs on the written file, after its length and hash have already
                // matched the manifest.
                if (IsExecutableCode(file.Path) && !trust.IsTrustedCode(destination))
                {
                    throw new MachineUpdateException("A machine update code signature is invalid.");
                }
            }
        }
        catch (Exception exception) when (exception is MachineUpdateException or OperationCanceledException)
        {
            if (created) DeleteExtraction(extractionRoot);
            throw;
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or
            UnauthorizedAccessException or NotSupportedException or
            System.Security.Cryptography.CryptographicException)
        {
            if (created) DeleteExtraction(extractionRoot);
            throw new MachineUpdateException("The machine update package is invalid.", exception);
        }
    }

    /// <summary>
    /// Accepts forward-slash relative paths of at most 240 characters, with no empty, '.' or '..'
    /// segment, backslash, colon, trailing slash or control character. For example, 'bin/app.dll'
    /// passes, while 'bin//app.dll' (empty segment), 'C:/x' (colon) and 'a/../b' fail.
    /// </summary>
    internal static bool IsCanonicalRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240 || Path.IsPathRooted(path) ||
            path.Contains('\\') || path.Contains(':') || path.EndsWith('/') ||
            path.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            return false;
        }

        // Any character below space, such as tab or NUL, rejects the path.
        return path.All(character => character >= ' ');
    }

    private Dictionary<string, ZipArchiveEntry> ReadExactEntries(ZipArchive archive)
    {
        // Keys ignore case, so a second member whose name differs only in case fails TryAdd and
        // rejects the archive.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            if (!IsCanonicalArchiveEntry(entry) || !entries.TryAdd(entry.FullName, entry))
            {
                throw new MachineUpdateException("The machine update archive member is invalid.");
            }
        }

        // The expected count is the two metadata entries plus one per allowlisted file; for
        // example, 3 allowlisted files require exactly 5 members. ValidatePayloadSet checks the
        // payload member names later.
        var expected = requiredPayloadFiles.Count + 2;
        if (entries.Count != expected || !entries.ContainsKey(ManifestName) ||
            !entries.ContainsKey(SignatureName))
        {
            throw new MachineUpdateException("The machine update archive member set is invalid.");
        }

        return entries;
    }

    private static bool IsCanonicalArchiveEntry(ZipArchiveEntry entry)
    {
        // When the archiving host recorded a Unix mode, it sits in the high 16 bits. 0xF000
        // isolates its file-type bits, where 0x8000 means a regular file and 0 means no type was
        // recorded.
        var mode = (entry.ExternalAttributes >> 16) & 0xF000;
        // The low 16 bits hold DOS/Windows attributes. A set reparse-point flag marks a link-like
        // entry and is refused.
        var attributes = (FileAttributes)(entry.ExternalAttributes & 0xFFFF);
        return IsCanonicalRelativePath(entry.FullName) &&
               entry.Name.Length > 0 &&
               (mode is 0 or 0x8000) &&
               (attributes & FileAttributes.ReparsePoint) == 0;
    }

    /// <summary>
    /// The signed manifest must repeat the begin request's product, channel, version and runtime
    /// range exactly, that range must include SupportedRuntimeRevision, and the version must be
    /// strictly newer than the installed one. For example, with SupportedRuntimeRevision 3, a range
    /// of 2..4 passes and 4..5 fails; an equal version is rejected just like an older one.
    /// </summary>
    private void ValidateManifest(
        MachineUpdateManifest manifest,
        MachineUpdateBegin begin,
        MachineVersion currentVersion)
    {
        if (manifest.Product != begin.Product || manifest.Channel != begin.Channel ||
            manifest.Version != begin.Version ||
            manifest.MinimumRuntimeRevision != begin.MinimumRuntimeRevision ||
            manifest.MaximumRuntimeRevision != begin.MaximumRuntimeRevision ||
            begin.MinimumRuntimeRevision > SupportedRuntimeRevision ||
            begin.MaximumRuntimeRevision < SupportedRuntimeRevision ||
            manifest.Version.CompareTo(currentVersion) <= 0)
        {
            throw new MachineUpdateException("The machine update metadata is incompatible.");
        }
    }

    private void ValidatePayloadSet(
        MachineUpdateManifest manifest,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries)
    {
        var manifestPaths = new HashSet<string>(
            manifest.Files.Select(file => file.Path),
            StringComparer.OrdinalIgnoreCase);
        // The running total is checked after each file, so the limit trips as soon as it is
        // crossed; for example, two 300 MiB files fail on the second.
        long total = 0;
        foreach (var file in manifest.Files)
        {
            total = checked(total + file.Length);
            if (total > MaximumPayloadBytes)
            {
                throw new MachineUpdateException("The machine update payload total is too large.");
            }
        }

        // Both sets ignore case, which matches how archive entries are looked up.
        if (!manifestPaths.SetEquals(requiredPayloadFiles))
        {
            throw new MachineUpdateException("The machine update payload allowlist does not match.");
        }

        // Each allowlisted file must exist under payload/, and its size in the zip header must
        // equal the manifest length before any byte is extracted. The member count already equals
        // the allowlist size plus two, so finding every payload name here also proves the archive
        // holds no other member.
        foreach (var file in requiredPayloadFiles)
        {
            if (!entries.TryGetValue("payload/" + file, out var entry))
            {
                throw new MachineUpdateException("The machine update payload is incomplete.");
            }

            var manifestFile = manifest.Files.Single(
                candidate => candidate.Path.Equals(file, StringComparison.OrdinalIgnoreCase));
            if (entry.Length != manifestFile.Length)
            {
                throw new MachineUpdateException("A machine update payload length is invalid.");
            }
        }
    }

    /// <summary>
    /// Reads a metadata entry fully into memory and enforces the cap twice: first against the
    /// header's declared Length, then against the bytes actually decompressed. The data must match
    /// the declared length exactly, and an empty entry is rejected.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        ZipArchiveEntry entry,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        if (entry.Length <= 0 || entry.Length > maximumBytes)
        {
            throw new MachineUpdateException("A machine update metadata entry is too large.");
        }

        await using var input = entry.Open();
        // Capacity comes from the declared length, which the check above has already bounded by
        // the int maximumBytes, so the cast cannot overflow.
        using var output = new MemoryStream(checked((int)entry.Length));
        var buffer = new byte[Math.Min(65536, maximumBytes)];
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // Stops as soon as the output would pass the cap, rather than after reading the whole
            // stream.
            if (output.Length + read > maximumBytes)
            {
                throw new MachineUpdateException("A machine update metadata entry is invalid.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
        }

        // A stream that is shorter or longer than the header claims fails here.
        if (output.Length != entry.Length || output.Length > maximumBytes)
        {
            throw new MachineUpdateException("A machine update metadata entry is invalid.");
        }

        return output.ToArray();
    }

    /// <summary>
    /// Streams one payload entry into a new file while hashing it with SHA-256, and stops as soon
    /// as the data passes the manifest length. It then compares the byte count and the uppercase
    /// hex digest, ignoring case, against the manifest.
    /// </summary>
    private static async Task ExtractVerifiedAsync(
        ZipArchiveEntry entry,
        string destination,
        MachineUpdateManifestFile manifest,
        CancellationToken cancellationToken)
    {
        await using var input = entry.Open();
        // CreateNew throws IOException if the file already exists, which the caller wraps.
        // WriteThrough asks the OS to write past its cache.
        await using var output = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 65536,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        long total = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total = checked(total + read);
            if (total > manifest.Length)
            {
                throw new MachineUpdateException("A machine update payload exceeds its declared length.");
            }
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        // The flush happens before the final check; a file rejected there stays until the caller
        // deletes the whole root.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        if (total != manifest.Length ||
            !Convert.ToHexString(hash.GetHashAndReset())
                .Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new MachineUpdateException("A machine update payload hash is invalid.");
        }
    }

    /// <summary>
    /// Normalizes both paths and requires the result to start with the root plus a separator. For
    /// example, with root /tmp/up, the path /tmp/up2/a is refused because it lacks the /tmp/up/
    /// prefix.
    /// </summary>
    private static string GetExtractionPath(string root, string relativePath)
    {
        // Trimming and then appending leaves exactly one trailing separator, whether or not root
        // ended with one.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                             Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(
            Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new MachineUpdateException("The machine update extraction path is invalid.");
        }

        return candidate;
    }

    private static bool IsExecutableCode(string path)
    {
        // Only these two extensions trigger the code trust check; other files rely on the manifest
        // hash alone.
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the whole root recursively; the catch handlers call it only when this run created
    /// the root.
    /// </summary>
    private static void DeleteExtraction(string extractionRoot)
    {
        if (Directory.Exists(extractionRoot))
        {
            Directory.Delete(extractionRoot, recursive: true);
        }
    }
}
