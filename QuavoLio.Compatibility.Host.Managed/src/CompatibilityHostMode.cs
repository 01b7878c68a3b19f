/*
 * Values start at 1, so a zeroed mode field is rejected.
 */
namespace QuavoLio.Compatibility.Host;

internal enum CompatibilityHostMode
{
    Installer = 1,
    Service = 2,
    Agent = 3,
    Uninstaller = 4
}
