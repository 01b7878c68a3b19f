namespace QuavoLio.Compatibility.Platform;

/// <summary>Where the protected machine components live: two host slots under Program Files.</summary>
public static class CompatibilityPathPolicy
{
    public const string HostFileName = "QuavoLio.Compatibility.Host.exe";

    public static string ProtectedRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuavoLio Compatibility");

    public static string HostAPath { get; } = Path.Combine(ProtectedRoot, "A", HostFileName);

    public static string HostBPath { get; } = Path.Combine(ProtectedRoot, "B", HostFileName);

    /// <summary>The host of the active updater slot.</summary>
    public static string ExpectedHostPath => new ProtectedUpdateTransactionStore().ReadActiveHostPath();

    /// <summary>The product's own code, which its publisher signs; the runtime files beside it are not.</summary>
    public static bool IsProductCode(string path) =>
        Path.GetFileName(path).StartsWith("QuavoLio.", StringComparison.Ordinal) &&
        (Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
         Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase));

    public static bool IsProtectedHost(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            return string.Equals(full, HostAPath, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(full, HostBPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
