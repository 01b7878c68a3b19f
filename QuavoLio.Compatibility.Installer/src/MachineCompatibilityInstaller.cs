using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using QuavoLio.Compatibility.Platform;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Installer;

/// <summary>Publisher check of the installer's payload through Authenticode.</summary>
internal sealed class WindowsInstallerTrustVerifier : IInstallerTrustVerifier
{
    public bool IsTrustedPublisher(string path) => CompatibilityAuthenticodeVerifier.IsTrustedPublisher(path);
}

/// <summary>
/// Sets up the machine compatibility service from the package root: the allowlisted payload, its
/// publisher checked unless this build allows unsigned developer components, copied into the
/// protected root, the shared runtime, and the service registered and started.
/// </summary>
internal sealed class MachineCompatibilityInstaller(
    string packageRoot,
    IInstallerTrustVerifier trust,
    bool allowUnsignedDeveloperComponents) : IInstallerOperations
{
    private const string ServiceName = "QuavoLioCompatibility";

    public void Install()
    {
        using var machineOperation = CompatibilityMachineOperationLock.Acquire();
        VerifyPackage();
        SharedRuntimeInstaller.Install(packageRoot);
        var hostPath = new ProtectedUpdateTransactionStore().ReadActiveHostPath();
        StopService();
        var slot = Path.GetDirectoryName(hostPath)!;
        Directory.CreateDirectory(slot);
        foreach (var name in ProtectedPayloadAllowlist.FileNames)
        {
            File.Copy(Path.Combine(packageRoot, name), Path.Combine(slot, name), overwrite: true);
        }
        var binaryPath = $"\"{hostPath}\" --service";
        if (ServiceExists())
            ServiceControl("config", ServiceName, "binPath=", binaryPath, "start=", "auto", "obj=", "LocalSystem");
        else
            ServiceControl("create", ServiceName, "binPath=", binaryPath, "start=", "auto", "obj=", "LocalSystem");
        using var controller = new ServiceController(ServiceName);
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    public void Uninstall()
    {
        using var machineOperation = CompatibilityMachineOperationLock.Acquire();
        StopService();
        if (ServiceExists())
            ServiceControl("delete", ServiceName);
        if (Directory.Exists(CompatibilityPathPolicy.ProtectedRoot))
            Directory.Delete(CompatibilityPathPolicy.ProtectedRoot, recursive: true);
        SharedRuntimeInstaller.Uninstall();
    }

    /// <summary>Installs again over what is there: payload, shared runtime and service registration.</summary>
    public void Repair() => Install();

    /// <summary>Checks the package as installing would, and changes nothing on the machine.</summary>
    public void SelfTest()
    {
        VerifyPackage();
        Console.WriteLine("COMPATIBILITY_INSTALLER_SELF_TEST_PASS");
    }

    /// <summary>Every allowlisted file is present as a plain file; the product's own code is signed by its publisher.</summary>
    internal void VerifyPackage()
    {
        foreach (var name in ProtectedPayloadAllowlist.FileNames)
        {
            var file = new FileInfo(Path.Combine(packageRoot, name));
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("The compatibility payload is incomplete: " + name);
            }
            if (!allowUnsignedDeveloperComponents && CompatibilityPathPolicy.IsProductCode(name) && !trust.IsTrustedPublisher(file.FullName))
            {
                throw new InvalidDataException("The compatibility payload publisher is not trusted: " + name);
            }
        }
    }

    private static bool ServiceExists() =>
        ServiceController.GetServices().Any(service => service.ServiceName == ServiceName);

    private static void StopService()
    {
        if (!ServiceExists()) return;
        using var controller = new ServiceController(ServiceName);
        if (controller.Status == ServiceControllerStatus.Stopped) return;
        controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    private static void ServiceControl(params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The service control manager could not be reached.");
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"sc {arguments[0]} failed with {process.ExitCode}.");
    }
}
