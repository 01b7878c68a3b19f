/*
 * Checks that a signed update package is verified and extracted only when its signature, per-file
 * hashes, file names, target folder and version are all acceptable, and that manifests must be
 * canonical. Packages come from SignedPackage, signed with an RSA key owned by each test instance.
 * Trust builds a verifier from a public key, and VerifyAsync pairs it with the shared allowlist
 * and a version below the package's 1.2.0.0. The temporary root and the key are created per
 * instance and released in Dispose.
 */
using System.Security.Cryptography;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Tests.Platform;

public class MachineUpdateTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), $"quavolio-update-{Guid.NewGuid():N}");
    private readonly RSA key = RSA.Create(2048);
    /// <summary>
    /// Includes a nested path, so extraction must create a subfolder. The same list feeds both the
    /// package builder and the verifier.
    /// </summary>
    private static readonly string[] Allowlist = ["payload.json", "tools/readme.txt", "QuavoLio.Compatibility.Service.dll"];

    public MachineUpdateTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, recursive: true);
    }

    private static MachineUpdateTrustVerifier Trust(RSA signer) => SignedPackage.Trust(signer);

    private (string Path, MachineUpdateBegin Begin) Package(Func<string, byte[], byte[]>? tamper = null, string? extra = null) =>
        SignedPackage.Build(root, key, Allowlist, tamper, extra);

    private Task VerifyAsync((string Path, MachineUpdateBegin Begin) package, MachineUpdateTrustVerifier trust, string target) =>
        new MachineUpdatePackageVerifier(Allowlist, trust).VerifyAndExtractAsync(package.Path, target, package.Begin, new MachineVersion(1, 1, 0, 0), CancellationToken.None);

    [Fact]
    public async Task SignedPackageIsVerifiedAndExtracted()
    {
        var target = Path.Combine(root, "extracted");
        await VerifyAsync(Package(), Trust(key), target);
        Assert.Equal("content of tools/readme.txt", File.ReadAllText(Path.Combine(target, "tools", "readme.txt")));
        Assert.True(File.Exists(Path.Combine(target, "QuavoLio.Compatibility.Service.dll")));
    }

    [Fact]
    public async Task BadSignatureWrongHashAndFilesOffTheAllowlistAreRefused()
    {
        using var stranger = RSA.Create(2048);
        // The package is signed with the test key but checked against another key's public half,
        // so the signature fails.
        await Assert.ThrowsAsync<MachineUpdateException>(() => VerifyAsync(Package(), Trust(stranger), Path.Combine(root, "a")));
        // Flipping the low bit of every byte in the service dll, after the manifest has recorded
        // its hash, makes that file's SHA-256 disagree.
        await Assert.ThrowsAsync<MachineUpdateException>(() => VerifyAsync(
            Package((name, bytes) => name == "payload/QuavoLio.Compatibility.Service.dll" ? bytes.Select(b => (byte)(b ^ 1)).ToArray() : bytes), Trust(key), Path.Combine(root, "b")));
        // Renaming payload.json to other.dll puts a file outside the allowlist.
        await Assert.ThrowsAsync<MachineUpdateException>(() => VerifyAsync(Package(extra: "other.dll"), Trust(key), Path.Combine(root, "c")));
        // A refused package leaves no extraction folder behind.
        Assert.False(Directory.Exists(Path.Combine(root, "b")));
        // An extraction folder that is already there is refused and left as it was.
        Directory.CreateDirectory(Path.Combine(root, "e"));
        File.WriteAllText(Path.Combine(root, "e", "kept.txt"), "kept");
        await Assert.ThrowsAsync<MachineUpdateException>(() => VerifyAsync(Package(), Trust(key), Path.Combine(root, "e")));
        Assert.True(File.Exists(Path.Combine(root, "e", "kept.txt")));
        var older = Package();
        await Assert.ThrowsAsync<MachineUpdateException>(() => new MachineUpdatePackageVerifier(Allowlist, Trust(key))
            .VerifyAndExtractAsync(older.Path, Path.Combine(root, "d"), older.Begin, new MachineVersion(1, 2, 0, 0), CancellationToken.None));
    }

    [Fact]
    public void ManifestMustBeCanonical()
    {
        var manifest = new MachineUpdateManifest(MachineUpdateProduct.QuavoLioCompatibility, MachineUpdateChannel.Beta,
            new MachineVersion(2, 0, 0, 1), 1, 4, [new("a.dll", 3, new string('a', 64))]);
        // Canonical bytes round-trip. A trailing space or a changed channel name is refused on
        // parsing.
        var bytes = manifest.ToCanonicalBytes();
        Assert.Equal(manifest.Version, MachineUpdateManifest.ParseCanonical(bytes).Version);
        Assert.Throws<MachineUpdateException>(() => MachineUpdateManifest.ParseCanonical([.. bytes, (byte)' ']));
        Assert.Throws<MachineUpdateException>(() => MachineUpdateManifest.ParseCanonical(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes).Replace("\"Beta\"", "\"Nightly\""))));
        // A file with the host's name in the temp folder is not treated as the protected host, so
        // the policy checks location and not just the file name.
        Assert.False(CompatibilityPathPolicy.IsProtectedHost(Path.Combine(Path.GetTempPath(), CompatibilityPathPolicy.HostFileName)));
    }
}
