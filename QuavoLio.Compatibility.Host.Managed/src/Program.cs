/*
 * Running this assembly directly always exits with 2.
 */
namespace QuavoLio.Compatibility.Host;

internal static class Program
{
    private static int Main()
    {
        return 2;
    }
}
