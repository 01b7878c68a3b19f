namespace QuavoLio.Compatibility.Installer;

public enum InstallerOperation
{
    Install,
    Uninstall,
    Repair,
    SelfTest
}

public interface IInstallerOperations
{
    void Install();
    void Uninstall();
    void Repair();
    void SelfTest();
}

public interface IInstallerTrustVerifier
{
    bool IsTrustedPublisher(string path);
}

internal static class InstallerBuildTrust
{
    public static readonly bool RequiresAuthenticode =
#if QUAVOLIO_ALLOW_UNSIGNED_DEVELOPER_INSTALLER
        false;
#elif RELEASE
        true;
#else
        false;
#endif
    public static readonly bool AllowsUnsignedDeveloperComponents =
        !RequiresAuthenticode;
}
