/*
 * Entry point: "--self-test" prints a marker and exits 0, no arguments or "--service" runs the
 * Windows service host, and any other arguments exit with code 2.
 */
using System.ServiceProcess;

namespace QuavoLio.Compatibility.Service;

internal static class Program
{
    internal static int Main(string[] args)
    {
        if (args is ["--self-test"])
        {
            Console.WriteLine("COMPATIBILITY_SERVICE_SELF_TEST_PASS");
            return 0;
        }

        if (args is not [] and not ["--service"])
        {
            return 2;
        }

        ServiceBase.Run(new CompatibilityServiceHost());
        return 0;
    }
}
