/*
 * Accepts exactly one recognized argument and runs the matching installer operation. It returns 0
 * on success and 2, after printing usage, for any other command line. It returns 1 when the
 * operation throws one of the listed exception types, writing the operation name and message to
 * standard error.
 */
using System.ComponentModel;

namespace QuavoLio.Compatibility.Installer;

/// <summary>Maps the command line to one installer operation and returns its exit code.</summary>
internal static class InstallerApplication
{
    public static int Run(string[] args, IInstallerOperations installer)
    {
        // Only a single-element array matches, so "--install --repair" or an empty command line
        // gives null.
        InstallerOperation? operation = args switch
        {
            ["--install"] => InstallerOperation.Install,
            ["--uninstall"] => InstallerOperation.Uninstall,
            ["--repair"] => InstallerOperation.Repair,
            ["--self-test"] => InstallerOperation.SelfTest,
            _ => null
        };
        if (operation is null)
        {
            Console.Error.WriteLine("usage: --install | --uninstall | --repair | --self-test");
            return 2;
        }
        try
        {
            // SelfTest is the fallback arm, since operation is one of the four values by this
            // point.
            Action run = operation switch
            {
                InstallerOperation.Install => installer.Install,
                InstallerOperation.Uninstall => installer.Uninstall,
                InstallerOperation.Repair => installer.Repair,
                _ => installer.SelfTest
            };
            run();
            return 0;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception or System.TimeoutException or PlatformNotSupportedException
            or System.ServiceProcess.TimeoutException)
        {
            // Exception types outside the filter are not caught and leave this method.
            Console.Error.WriteLine($"{operation}: {exception.Message}");
            return 1;
        }
    }
}
