/*
 * Reads machine installation settings from the registry and checks the Authenticode signatures of
 * files. CompatibilityInstallationPolicy reads a developer opt-in flag and derives the machine
 * payload directory from the recorded install path, returning null instead of throwing on bad
 * paths. CompatibilityAuthenticodeVerifier first has WinVerifyTrust validate a file's signature.
 * It then accepts the file only if the signer certificate's simple name matches a fixed publisher
 * name.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QuavoLio.Compatibility.Platform;

public static class CompatibilityInstallationPolicy
{
    private const string RegistryPath = @"SOFTWARE\LansaNor\QuavoLio Compatibility";
    private const string ApplicationRegistryPath = @"SOFTWARE\LansaNor\QuavoLio";

    public static bool AllowsUnsignedDeveloperComponents()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
        // Only a DWORD value of exactly 1 counts; a missing key or value, or a string "1", yields
        // false.
        return key?.GetValue("AllowUnsignedDeveloperComponents") is int value && value == 1;
    }

    public static string? GetInstalledMachinePayloadRoot()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ApplicationRegistryPath, writable: false);
            if (key?.GetValue("InstallPath") is not string installPath
                || string.IsNullOrWhiteSpace(installPath))
            {
                return null;
            }

            // The trailing separator makes the prefix check below stop at a directory boundary;
            // for example, install path C:\App gives root C:\App\ and payload
            // C:\App\machine-payload.
            var root = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var installation = new DirectoryInfo(root);
            // A root that is a reparse point, such as a junction or symbolic link, is rejected
            // rather than followed.
            if (!installation.Exists
                || (installation.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }

            var payload = Path.GetFullPath(Path.Combine(root, "machine-payload"));
            return payload.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? payload : null;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

public static class CompatibilityAuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static bool IsTrustedPublisher(string path)
    {
        // The signature must pass WinVerifyTrust before the certificate is read, so a signed but
        // untrusted file never reaches the name check.
        if (!File.Exists(path) || !VerifyTrust(path))
        {
            return false;
        }

        try
        {
            // CreateFromSignedFile throws CryptographicException for an unsigned file, which is
            // reported as untrusted.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var simpleName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return simpleName.Equals("LansaNor", StringComparison.OrdinalIgnoreCase);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static bool VerifyTrust(string path)
    {
        // The unmanaged copies of the path and of both structures are freed in the finally block,
        // in reverse order of allocation, on every path.
        var filePath = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new WinTrustFileInfo
        {
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = filePath
        };
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        var dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, fDeleteOld: false);
            Marshal.StructureToPtr(new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,
                RevocationChecks = 0,
                UnionChoice = 1,
                FileInfo = fileInfoPointer,
                StateAction = 0,
                ProviderFlags = 0x00001000,
                UiContext = 0
            }, dataPointer, fDeleteOld: false);
            var action = GenericVerifyV2;
            // WinVerifyTrust returns zero only when the signature verifies; any nonzero status is
            // treated as untrusted.
            return WinVerifyTrust(IntPtr.Zero, ref action, dataPointer) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(dataPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
            Marshal.FreeCoTaskMem(filePath);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WinVerifyTrust(IntPtr window, ref Guid actionId, IntPtr trustData);

    /// <summary>
    /// The sequential layouts mirror the native structures field by field, so fields must not be
    /// reordered, and Size is filled from Marshal.SizeOf to match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
    }
}
