/*
 * Writes a zip holding a canonical manifest, its RSA signature under key id test, and every
 * allowlisted file under payload/. It returns the zip path with a MachineUpdateBegin that
 * describes the whole archive.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Tests.Platform;

/// <summary>Lays out a machine update package in a folder of the test and signs it with the test's own key.</summary>
internal static class SignedPackage
{
    /// <summary><paramref name="tamper"/> may change an entry after signing; <paramref name="extra"/> renames the first payload file.</summary>
    public static (string Path, MachineUpdateBegin Begin) Build(string root, RSA key, IReadOnlyList<string> allowlist,
        Func<string, byte[], byte[]>? tamper = null, string? extra = null)
    {
        // Each file's content is "content of " followed by its name, which the extraction test
        // reads back.
        var files = allowlist.ToDictionary(name => name, name => System.Text.Encoding.UTF8.GetBytes("content of " + name));
        var manifest = new MachineUpdateManifest(MachineUpdateProduct.QuavoLioCompatibility, MachineUpdateChannel.Stable,
            new MachineVersion(1, 2, 0, 0), 4, 4,
            files.Select(pair => new MachineUpdateManifestFile(pair.Key, pair.Value.Length, Convert.ToHexString(SHA256.HashData(pair.Value)))).ToArray())
            .ToCanonicalBytes();
        var path = System.IO.Path.Combine(root, $"{Guid.NewGuid():N}.zip");
        // The archive is disposed before its bytes are read back, because the zip's central
        // directory is written on dispose. Hashing earlier would cover an incomplete file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] bytes)
            {
                using var stream = zip.CreateEntry(name).Open();
                // Tamper sees every entry, including the manifest and the signature, and runs
                // after the manifest has already been signed.
                stream.Write(tamper?.Invoke(name, bytes) ?? bytes);
            }
            Add(MachineUpdatePackageVerifier.ManifestName, manifest);
            Add(MachineUpdatePackageVerifier.SignatureName, MachineUpdateSignature.Create(manifest, key, "test"));
            // With extra set, only the first allowlist name is replaced, so that file goes missing
            // and the extra name appears in its place.
            foreach (var (name, bytes) in files) Add("payload/" + (extra is not null && name == allowlist[0] ? extra : name), bytes);
        }
        var package = File.ReadAllBytes(path);
        // The begin record repeats the manifest's product, channel, version and two values of 4,
        // and adds the archive's length and SHA-256.
        return (path, new MachineUpdateBegin(Guid.NewGuid(), MachineUpdateProduct.QuavoLioCompatibility, MachineUpdateChannel.Stable,
            new MachineVersion(1, 2, 0, 0), 4, 4, package.Length, SHA256.HashData(package)));
    }

    /// <summary>
    /// Registers the signer's public key, as base64 SubjectPublicKeyInfo, under the same key id
    /// test that was used when signing.
    /// </summary>
    public static MachineUpdateTrustVerifier Trust(RSA signer) => new(MachineUpdateTrustConfiguration.CreateSelfVerified(
        new Dictionary<string, string> { ["test"] = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()) }));
}
