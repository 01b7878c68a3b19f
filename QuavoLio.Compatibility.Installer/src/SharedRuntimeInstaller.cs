/*
 * Installs a machine-wide shared runtime by checking every file that a JSON manifest lists against
 * its length and SHA-256 hash, copying it under Program Files, and recording the install folder in
 * HKLM. Install loads the manifest, picks a source folder, verifies all source files before
 * writing anything, then copies only the files missing at the target and checks each copy again.
 * Files already present must match the manifest exactly, so a changed file stops the install
 * instead of being replaced. Uninstall removes the registry key and the folder, and tolerates a
 * failed delete only while the current process still has a module loaded from it.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace QuavoLio.Compatibility.Installer;

internal static class SharedRuntimeInstaller
{
    /// <summary>
    /// Registry key under HKLM whose Path value Install sets to the install folder with a trailing
    /// backslash; Uninstall deletes the whole key.
    /// </summary>
    private const string SharedRuntimeRegistryPath =
        @"SOFTWARE\QuavoLio\SharedRuntime";
    private const string SharedRuntimeRegistryValue = "Path";
    private const string ManifestFileName =
        "shared-runtime.manifest.json";
    private const string ProgramFilesRelativePath =
        @"QuavoLio\shared-runtime";

    /// <summary>
    /// Fixed machine-wide target under the Program Files folder; Install copies there and Uninstall
    /// deletes it.
    /// </summary>
    internal static string SharedRuntimeRoot =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles),
            ProgramFilesRelativePath);

    /// <summary>
    /// Last-resort source folder in the user's local app data; ResolveSourceRoot falls back to it
    /// even when it lacks host\fxr.
    /// </summary>
    internal static string PerUserRuntimeRoot =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "QuavoLio",
            "current",
            "shared-runtime");

    internal static void Install(string packageRoot)
    {
        var manifest = SharedRuntimeManifest.Load(
            Path.Combine(packageRoot, ManifestFileName));
        var sourceRoot = ResolveSourceRoot(packageRoot);
        if (!Directory.Exists(sourceRoot))
        {
            throw new InvalidDataException(
                "The shared runtime source is missing.");
        }

        // Verified pairs are collected first so that no target file is written unless every listed
        // source file passes.
        var verifiedSource = new List<(
            string RelativePath, string SourcePath)>(
                manifest.Files.Count);
        foreach (var file in manifest.Files)
        {
            var relativePath = ValidateRelativePath(file.Path);
            var sourcePath = Path.GetFullPath(
                Path.Combine(
                    sourceRoot,
                    relativePath.Replace(
                        '/', Path.DirectorySeparatorChar)));
            // The trailing separator makes the prefix test exact to the folder: with source
            // C:\pkg\shared-runtime, a file resolving to C:\pkg\shared-runtime2\a.dll fails
            // because it does not start with C:\pkg\shared-runtime\.
            var sourceBase = Path.GetFullPath(
                sourceRoot).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (!sourcePath.StartsWith(
                sourceBase,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The shared runtime manifest path is invalid.");
            }

            var sourceInfo = new FileInfo(sourcePath);
            // Links and junctions are refused along with size mismatches, which are caught before
            // any hashing.
            if (!sourceInfo.Exists
                || sourceInfo.Length != file.Length
                || (sourceInfo.Attributes
                    & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The shared runtime source file is missing or invalid: "
                    + relativePath);
            }

            // FileShare.Read admits other readers but keeps writers out while the file is hashed
            // through a 1 MiB buffer.
            using var stream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan);
            // ToHexString yields uppercase hex, so the comparison ignores case and lowercase
            // manifest hashes still match.
            var actual = Convert.ToHexString(
                SHA256.HashData(stream));
            if (!actual.Equals(
                file.Sha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The shared runtime source file failed verification: "
                    + relativePath);
            }

            verifiedSource.Add((relativePath, sourcePath));
        }

        var target = SharedRuntimeRoot;
        EnsureDirectory(target);
        foreach (var (relativePath, sourcePath) in verifiedSource)
        {
            var destinationPath = Path.Combine(
                target,
                relativePath.Replace(
                    '/', Path.DirectorySeparatorChar));
            // Looks up the manifest entry by exact path; relativePath came from that same list, so
            // a match exists.
            var expected = manifest.Files.First(
                file => file.Path.Equals(
                    relativePath, StringComparison.Ordinal));
            // An identical file already at the target is left alone, so running Install again only
            // copies what is missing.
            if (IsVerifiedFile(destinationPath, expected))
            {
                continue;
            }

            // Any other existing file, including a reparse point, is treated as a conflicting
            // version and stops the install rather than being overwritten.
            if (File.Exists(destinationPath))
            {
                throw new InvalidDataException(
                    "The installed shared runtime file differs from its immutable version: "
                    + relativePath);
            }

            var parent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            File.Copy(sourcePath, destinationPath, overwrite: true);
            // The source may have changed since it was hashed, so the copy itself is checked.
            if (!IsVerifiedFile(destinationPath, expected))
            {
                // The unverified copy is removed so that a later run finds no conflicting file at
                // this path.
                File.Delete(destinationPath);
                throw new InvalidDataException(
                    "The shared runtime source file failed verification: "
                    + relativePath);
            }
        }

        // The registry value is set only after every file has been copied and has passed
        // verification.
        using var registry = Registry.LocalMachine.CreateSubKey(
            SharedRuntimeRegistryPath);
        registry.SetValue(
            SharedRuntimeRegistryValue,
            EnsureTrailingSeparator(target),
            RegistryValueKind.String);
    }

    /// <summary>
    /// Applies the same length, reparse-point and SHA-256 checks as the source pass but returns
    /// false instead of throwing; it is used both to skip matching targets and to confirm each
    /// copy.
    /// </summary>
    private static bool IsVerifiedFile(
        string path,
        SharedRuntimeManifestFile expected)
    {
        var info = new FileInfo(path);
        if (!info.Exists
            || info.Length != expected.Length
            || (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return false;
        }

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.SequentialScan);
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        return actual.Equals(
            expected.Sha256,
            StringComparison.OrdinalIgnoreCase);
    }

    internal static void Uninstall()
    {
        // throwOnMissingSubKey false lets Uninstall run again after an earlier removal.
        Registry.LocalMachine.DeleteSubKeyTree(
            SharedRuntimeRegistryPath,
            throwOnMissingSubKey: false);
        if (Directory.Exists(SharedRuntimeRoot))
        {
            try
            {
                // When the delete fails with an IO or access error, the exception is swallowed
                // only if this process has a module loaded from the root; any other failure
                // propagates to the caller.
                Directory.Delete(SharedRuntimeRoot, recursive: true);
            }
            catch (Exception ex) when (
                (ex is IOException
                    or UnauthorizedAccessException)
                && CurrentProcessUsesSharedRuntime())
            {
                // The root may remain only while the calling process
                // itself still maps one of its modules.
            }
        }
    }

    /// <summary>
    /// Compares each loaded module's path case-insensitively against the root with a trailing
    /// separator; if the modules cannot be listed it returns false, so the delete error is
    /// rethrown.
    /// </summary>
    private static bool CurrentProcessUsesSharedRuntime()
    {
        var sharedRuntimeRoot = EnsureTrailingSeparator(
            Path.GetFullPath(SharedRuntimeRoot));
        try
        {
            foreach (ProcessModule module
                in Process.GetCurrentProcess().Modules)
            {
                if (module.FileName.StartsWith(
                    sharedRuntimeRoot,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
                or System.ComponentModel.Win32Exception)
        {
        }

        return false;
    }

    private static string ValidateRelativePath(string path)
    {
        // Accepts only forward-slash relative paths with non-empty segments and no colons, "." or
        // ".." parts: bin/app.dll passes, while bin//app.dll, ../app.dll, C:/app.dll and
        // bin\app.dll fail.
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.Contains('\\')
            || path.Contains(':')
            || path.Split('/')
                .Any(part => part.Length == 0
                    || part is "."
                    or ".."))
        {
            throw new InvalidDataException(
                "The shared runtime manifest path is invalid.");
        }

        return path;
    }

    private static string ResolveSourceRoot(string packageRoot)
    {
        // Candidates are tried in order: shared-runtime inside the package, shared-runtime beside
        // the package folder, then the per-user root.
        var candidates = new List<string>
        {
            Path.Combine(packageRoot, "shared-runtime")
        };
        // Trailing separators are trimmed first because GetParent of C:\pkg\app\ returns
        // C:\pkg\app; after trimming it returns C:\pkg, which gives C:\pkg\shared-runtime.
        var installedPackageParent = Directory.GetParent(
            Path.GetFullPath(
                packageRoot.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)));
        if (installedPackageParent is not null)
        {
            candidates.Add(
                Path.Combine(
                    installedPackageParent.FullName,
                    "shared-runtime"));
        }

        candidates.Add(PerUserRuntimeRoot);
        foreach (var candidate in candidates)
        {
            // A candidate counts only if it holds a host\fxr folder.
            if (Directory.Exists(
                Path.Combine(candidate, "host", "fxr")))
            {
                return candidate;
            }
        }

        // With no match the per-user root is returned anyway, and Install then throws if that
        // folder does not exist.
        return candidates[^1];
    }

    private static void EnsureDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    private static string EnsureTrailingSeparator(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        // Empty input is returned unchanged; otherwise a backslash is appended unless the path
        // already ends in either separator, so C:\x becomes C:\x\.
        var last = path[^1];
        return last is '\\' or '/'
            ? path
            : path + "\\";
    }

    private sealed record SharedRuntimeManifestFile(
        string Path,
        long Length,
        string Sha256)
    {
        /// <summary>
        /// 64 characters is the hex length of a 32-byte SHA-256 digest, and zero-length files are
        /// not allowed.
        /// </summary>
        public bool IsWellFormed =>
            !string.IsNullOrWhiteSpace(Path)
            && Length > 0
            && !string.IsNullOrEmpty(Sha256)
            && Sha256.Length == 64
            && Sha256.All(Uri.IsHexDigit);
    }

    private sealed record SharedRuntimeManifest(
        int SchemaVersion,
        string RuntimeVersion,
        IReadOnlyList<SharedRuntimeManifestFile> Files)
    {
        /// <summary>
        /// Manifests larger than 4 MiB are refused before any of the file is read.
        /// </summary>
        private const int MaximumManifestBytes = 4 * 1024 * 1024;

        public static SharedRuntimeManifest Load(string manifestPath)
        {
            var info = new FileInfo(manifestPath);
            if (!info.Exists
                || info.Length <= 0
                || info.Length > MaximumManifestBytes
                || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The shared runtime manifest is missing or invalid.");
            }

            // Camel-case naming maps JSON keys such as schemaVersion, runtimeVersion, files, path,
            // length and sha256 to the record members; comments and trailing commas are rejected.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                ReadCommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false
            };
            var manifest = JsonSerializer.Deserialize<
                SharedRuntimeManifest>(
                File.ReadAllText(info.FullName),
                options);
            // Only schema version 1 is accepted, and the file list must be non-empty with every
            // entry well formed; paths themselves are checked later, during Install.
            if (manifest is null
                || manifest.SchemaVersion != 1
                || string.IsNullOrWhiteSpace(manifest.RuntimeVersion)
                || manifest.Files is null
                || manifest.Files.Count == 0
                || manifest.Files.Any(
                    file => file is null || !file.IsWellFormed))
            {
                throw new InvalidDataException(
                    "The shared runtime manifest is invalid.");
            }

            return manifest;
        }
    }
}
