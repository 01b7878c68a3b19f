/*
 * Exercises the compatibility host and installer entry points: decoding raw commands from
 * unmanaged memory, dispatching decoded commands to the agent, installer and uninstaller, mapping
 * installer arguments to operations, verifying a package against the payload allowlist and
 * publisher trust, and checking shared-runtime manifests. Each test instance gets a fresh
 * temporary folder, created in the constructor and deleted recursively in Dispose. Two private
 * fakes stand in for the trust verifier and the installer operations, so each outcome can be
 * driven from the test. The Console collection stops these tests from running in parallel with
 * other tests in that collection that also redirect Console.Error.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using QuavoLio.Compatibility.Host;
using QuavoLio.Compatibility.Installer;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Tests.Host;

[Collection("Console")]
public class HostTests : IDisposable
{
    /// <summary>
    /// Thirty-two lowercase hex characters. As UTF-16 they fill bytes 8 to 71, so with the 8-byte
    /// header a full command is 72 bytes.
    /// </summary>
    private const string Nonce = "0123456789abcdef0123456789abcdef";
    private readonly string root = Path.Combine(Path.GetTempPath(), $"quavolio-package-{Guid.NewGuid():N}");

    public HostTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Lays out a command the way the host reads it: mode as a 4-byte int at offset 0, session at
    /// offset 4, then the nonce's UTF-16 code units from offset 8. A 32-character nonce gives 8 +
    /// 64 = 72 bytes, which is the default size passed to TryDecode.
    /// </summary>
    private static bool Decode(int mode, int session, string nonce, out CompatibilityHostCommand command, int size = 72)
    {
        // The block is two bytes longer than a full command, so sizes 73 and 74 can be passed
        // while staying inside it. The finally frees the block even when TryDecode throws.
        var buffer = Marshal.AllocHGlobal(74);
        try
        {
            var bytes = new byte[74];
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), mode);
            BitConverter.TryWriteBytes(bytes.AsSpan(4, 4), session);
            // AsBytes reinterprets the chars two bytes each in machine byte order. The array
            // starts zeroed, so an empty or short nonce leaves zero bytes after its last
            // character.
            MemoryMarshal.AsBytes(nonce.AsSpan()).CopyTo(bytes.AsSpan(8));
            Marshal.Copy(bytes, 0, buffer, 74);
            return CompatibilityHostEntryPoint.TryDecode(buffer, size, out command);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void HostDecodesEachModeAndRefusesMalformedCommands()
    {
        // Mode 3 decodes to Agent with its session and nonce intact. Modes 1, 2 and 4 are accepted
        // with session 0 and an empty nonce.
        Assert.True(Decode(3, 7, Nonce, out var agent));
        Assert.Equal(new CompatibilityHostCommand(CompatibilityHostMode.Agent, 7, Nonce), agent);
        foreach (var mode in new[] { 1, 2, 4 }) Assert.True(Decode(mode, 0, "", out _));

        // The declared size must be exactly 72. One or two bytes more are refused even though the
        // buffer holds them.
        Assert.False(Decode(3, 7, Nonce, out _, size: 73));
        Assert.False(Decode(3, 7, Nonce, out _, size: 74));
        // Each of these is refused: an undefined mode, an uppercase nonce, an agent with session
        // 0, a 31-character nonce whose last slot stays zero, and a non-agent mode carrying a
        // nonce.
        Assert.False(Decode(5, 7, Nonce, out _));
        Assert.False(Decode(0, 0, "", out _));
        Assert.False(Decode(3, 7, Nonce.ToUpperInvariant(), out _));
        Assert.False(Decode(3, 0, Nonce, out _));
        Assert.False(Decode(3, 7, Nonce[..31], out _));
        Assert.False(Decode(1, 0, Nonce, out _));
        // A mode with no defined member makes the dispatcher return 2 rather than the delegate's
        // 0.
        Assert.Equal(2, new CompatibilityHostDispatcher(_ => 0).Run((CompatibilityHostMode)9));
    }

    [Fact]
    public void HostRunsTheChosenComponentWithItsArguments()
    {
        // Here the agent's token check refuses (1), and its own argument check refuses a bad session (2).
        Assert.Equal(1, CompatibilityHostEntryPoint.Execute(new(CompatibilityHostMode.Agent, 7, Nonce)));
        Assert.Equal(2, CompatibilityHostEntryPoint.Execute(new(CompatibilityHostMode.Agent, 0, Nonce)));
        // Installer and uninstaller report failures on Console.Error. Redirecting it captures
        // their messages, and the finally restores the previous writer because the console is
        // process-wide.
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            // Both return 1 here, and each writes one line to the captured writer.
            Assert.Equal(1, CompatibilityHostEntryPoint.Execute(new(CompatibilityHostMode.Installer, 0, "")));
            Assert.Equal(1, CompatibilityHostEntryPoint.Execute(new(CompatibilityHostMode.Uninstaller, 0, "")));
        }
        finally
        {
            Console.SetError(previous);
        }
        // Each line is split at its first colon and only the prefix is compared. The first line
        // must therefore come from Install and the second from Uninstall, in that order.
        Assert.Equal(["Install", "Uninstall"], error.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(':')[0]));
    }

    [Fact]
    public void InstallerMapsArgumentsToOperationsAndExitCodes()
    {
        // One recorder is shared by every call, so Calls accumulates across runs in call order.
        var operations = new Recording();
        Assert.Equal(0, InstallerApplication.Run(["--install"], operations));
        Assert.Equal(0, InstallerApplication.Run(["--uninstall"], operations));
        Assert.Equal(0, InstallerApplication.Run(["--repair"], operations));
        Assert.Equal(0, InstallerApplication.Run(["--self-test"], operations));
        Assert.Equal(["Install", "Uninstall", "Repair", "SelfTest"], operations.Calls);
        // An extra argument, or no argument at all, yields exit code 2.
        Assert.Equal(2, InstallerApplication.Run(["--install", "--now"], operations));
        Assert.Equal(2, InstallerApplication.Run([], operations));
        operations.Fail = true;
        // When the operation throws InvalidDataException, Run returns 1 instead of letting the
        // exception escape.
        Assert.Equal(1, InstallerApplication.Run(["--install"], operations));
    }

    [Fact]
    public void PackageNeedsEveryPayloadFileAndTrustedProductCode()
    {
        // Each allowlisted file is written with its own name as content, so every payload file
        // exists.
        foreach (var name in ProtectedPayloadAllowlist.FileNames) File.WriteAllText(Path.Combine(root, name), name);
        // Only names starting with QuavoLio. are trusted, stored as full paths because Trust looks
        // up the exact path string with the set's default ordinal comparer. The first check
        // passing shows that the other files need no trusted publisher.
        var trusted = new HashSet<string>(ProtectedPayloadAllowlist.FileNames.Where(name => name.StartsWith("QuavoLio.", StringComparison.Ordinal)).Select(name => Path.Combine(root, name)));
        var trust = new Trust(trusted);
        new MachineCompatibilityInstaller(root, trust, allowUnsignedDeveloperComponents: false).VerifyPackage();

        // Removing trust from one product file makes verification throw, unless unsigned developer
        // components are allowed.
        trusted.Remove(Path.Combine(root, "QuavoLio.Compatibility.Service.dll"));
        Assert.Throws<InvalidDataException>(() => new MachineCompatibilityInstaller(root, trust, false).VerifyPackage());
        new MachineCompatibilityInstaller(root, trust, allowUnsignedDeveloperComponents: true).VerifyPackage();

        // A missing payload file is refused even with the developer allowance.
        File.Delete(Path.Combine(root, "WinRT.Runtime.dll"));
        Assert.Throws<InvalidDataException>(() => new MachineCompatibilityInstaller(root, trust, true).VerifyPackage());
    }

    [Fact]
    public void SharedRuntimeIsRefusedWhenItsManifestOrAFileIsWrong()
    {
        // With no manifest and no runtime folder, the install is refused.
        Assert.Throws<InvalidDataException>(() => SharedRuntimeInstaller.Install(root));
        var fxr = Path.Combine(root, "shared-runtime", "host", "fxr");
        Directory.CreateDirectory(fxr);
        // Seven UTF-8 bytes; the manifest below declares that length.
        var content = "hostfxr"u8.ToArray();
        File.WriteAllBytes(Path.Combine(fxr, "hostfxr.dll"), content);
        var manifest = Path.Combine(root, "shared-runtime.manifest.json");
        // Writes a schema-1 manifest that lists the single hostfxr file with its real length and
        // the given digest. The $$ raw string keeps single braces as literal JSON and uses double
        // braces for interpolation.
        void Manifest(string sha) => File.WriteAllText(manifest,
            $$"""{"schemaVersion":1,"runtimeVersion":"10.0.0","files":[{"path":"host/fxr/hostfxr.dll","length":{{content.Length}},"sha256":"{{sha}}"}]}""");

        // A digest that does not match the content is reported as failed verification.
        Manifest(new string('0', 64));
        Assert.Contains("failed verification", Assert.Throws<InvalidDataException>(() => SharedRuntimeInstaller.Install(root)).Message);
        // The digest is now correct (lowercase hex SHA-256), so deleting the file isolates the
        // missing-file case.
        Manifest(Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant());
        File.Delete(Path.Combine(fxr, "hostfxr.dll"));
        Assert.Contains("missing", Assert.Throws<InvalidDataException>(() => SharedRuntimeInstaller.Install(root)).Message);
        // Schema version 2 with an empty file list is still refused.
        File.WriteAllText(manifest, """{"schemaVersion":2,"runtimeVersion":"10.0.0","files":[]}""");
        Assert.Throws<InvalidDataException>(() => SharedRuntimeInstaller.Install(root));
    }

    /// <summary>
    /// Trusts a path only if it is in the set. The test mutates that same set, so installers
    /// created later see the removal.
    /// </summary>
    private sealed class Trust(HashSet<string> trusted) : IInstallerTrustVerifier
    {
        public bool IsTrustedPublisher(string path) => trusted.Contains(path);
    }

    /// <summary>
    /// Records operation names, or throws before recording anything once Fail is set.
    /// </summary>
    private sealed class Recording : IInstallerOperations
    {
        public List<string> Calls { get; } = [];
        public bool Fail { get; set; }
        public void Install() => Call(nameof(Install));
        public void Uninstall() => Call(nameof(Uninstall));
        public void Repair() => Call(nameof(Repair));
        public void SelfTest() => Call(nameof(SelfTest));

        private void Call(string name)
        {
            if (Fail) throw new InvalidDataException("The compatibility payload is incomplete.");
            Calls.Add(name);
        }
    }
}
