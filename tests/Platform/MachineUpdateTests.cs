using System.IO.Compression;
using System.Security.Cryptography;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Tests.Platform;

public class MachineUpdateTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), $"quavolio-update-{Guid.NewGuid():N}");
    private readonly RSA key = RSA.Create(2048);
    private static readonly string[] Allowlist = ["payload.json", "tools/readme.txt"];

    public MachineUpdateTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, recursive: true);
    }

    private MachineUpdateTrustVerifier Trust(RSA signer) => new(MachineUpdateTrustConfiguration.CreateSelfVerified(
        new Dictionary<string, string> { ["test"] = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()) }));

    /// <summary>Lays out and signs a package; <paramref name="tamper"/> may change it after signing.</summary>
    private (string Path, MachineUpdateBegin Begin) Package(Func<string, byte[], byte[]>? tamper = null, string? extra = null)
    {
        var files = Allowlist.ToDictionary(name => name, name => System.Text.Encoding.UTF8.GetBytes("content of " + name));
        var manifest = new MachineUpdateManifest(MachineUpdateProduct.QuavoLioCompatibility, MachineUpdateChannel.Stable,
            new MachineVersion(1, 2, 0, 0), 4, 4,
            files.Select(pair => new MachineUpdateManifestFile(pair.Key, pair.Value.Length, Convert.ToHexString(SHA256.HashData(pair.Value)))).ToArray())
            .ToCanonicalBytes();
        var path = System.IO.Path.Combine(root, $"{Guid.NewGuid():N}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] bytes)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(tamper?.Invoke(name, bytes) ?? bytes);
            }
            Add(MachineUpdatePackageVerifier.ManifestName, manifest);
            Add(MachineUpdatePackageVerifier.SignatureName, MachineUpdateSignature.Create(manifest, key, "test"));
            foreach (var (name, bytes) in files) Add("payload/" + (extra is not null && name == Allowlist[0] ? extra : name), bytes);
        }
        var package = File.ReadAllBytes(path);
        return (path, new MachineUpdateBegin(Guid.NewGuid(), MachineUpdateProduct.QuavoLioCompatibility, MachineUpdateChannel.Stable,
            new MachineVersion(1, 2, 0, 0), 4, 4, package.Length, SHA256.HashData(package)));
    }

    private Task VerifyAsync((string Path, MachineUpdateBegin Begin) package, MachineUpdateTrustVerifier trust, string target) =>
        new MachineUpdatePackageVerifier(Allowlist, trust).VerifyAndExtractAsync(package.Path, target, package.Begin, new MachineVersion(1, 1, 0, 0), CancellationToken.None);

    [Fact]
    public async Task SignedPackageIsVerifiedAndExtracted()
    {
        var target = Path.Combine(root, "extracted");
        await VerifyAsync(Package(), Trust(key), target);
        Assert.Equal("content of tools/readme.txt", File.ReadAllText(Path.Combine(target, "tools", "readme.txt")));
    }

    [Fact]
    public async Task BadSignatureWrongHashAndFilesOffTheAllowlistAreRefused()
    {
        using var stranger = RSA.Create(2048);
        await Assert.ThrowsAsync<MachineUpdateException>(() => VerifyAsync(Package(), Trust(stranger), Path.Combine(root, "a")));
        await Assert.ThrowsAsync<MachineUpdateException>(() => VerifyAsync(
            Package((name, bytes) => name == "payload/payload.json" ? bytes.Select(b => (byte)(b ^ 1)).ToArray() : bytes), Trust(key), Path.Combine(root, "b")));
        await Assert.ThrowsAsync<MachineUpdateException>(() => VerifyAsync(Package(extra: "other.dll"), Trust(key), Path.Combine(root, "c")));
        Assert.False(Directory.Exists(Path.Combine(root, "b")));
        var older = Package();
        await Assert.ThrowsAsync<MachineUpdateException>(() => new MachineUpdatePackageVerifier(Allowlist, Trust(key))
            .VerifyAndExtractAsync(older.Path, Path.Combine(root, "d"), older.Begin, new MachineVersion(1, 2, 0, 0), CancellationToken.None));
    }

    [Fact]
    public void ManifestMustBeCanonical()
    {
        var manifest = new MachineUpdateManifest(MachineUpdateProduct.QuavoLioCompatibility, MachineUpdateChannel.Beta,
            new MachineVersion(2, 0, 0, 1), 1, 4, [new("a.dll", 3, new string('a', 64))]);
        var bytes = manifest.ToCanonicalBytes();
        Assert.Equal(manifest.Version, MachineUpdateManifest.ParseCanonical(bytes).Version);
        Assert.Throws<MachineUpdateException>(() => MachineUpdateManifest.ParseCanonical([.. bytes, (byte)' ']));
        Assert.Throws<MachineUpdateException>(() => MachineUpdateManifest.ParseCanonical(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes).Replace("\"Beta\"", "\"Nightly\""))));
        Assert.False(CompatibilityPathPolicy.IsProtectedHost(Path.Combine(Path.GetTempPath(), CompatibilityPathPolicy.HostFileName)));
    }
}
