/*
 * Builds the machine installer from the executable's folder, a Windows trust verifier and the
 * build's unsigned setting, then runs it with the arguments.
 */
namespace QuavoLio.Compatibility.Installer;

internal static class Program
{
    internal static int Main(string[] args)
    {
        var installer = new MachineCompatibilityInstaller(
            AppContext.BaseDirectory,
            new WindowsInstallerTrustVerifier(),
            InstallerBuildTrust.AllowsUnsignedDeveloperComponents);
        return InstallerApplication.Run(args, installer);
    }
}
