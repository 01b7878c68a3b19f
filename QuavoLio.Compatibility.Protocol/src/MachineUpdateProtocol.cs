/*
 * Byte-coded update product and channel, and size limits: packages up to 512 MiB, manifests and
 * signatures up to 256 KiB, and 32-byte SHA-256 digests.
 */
namespace QuavoLio.Compatibility.Protocol;

public enum MachineUpdateProduct : byte
{
    QuavoLioCompatibility = 1
}

public enum MachineUpdateChannel : byte
{
    Stable = 1,
    Beta = 2
}

public static class MachineUpdateProtocol
{
    public const long MaximumPackageBytes = 512L * 1024L * 1024L;
    public const int Sha256Size = 32;
    public const int MaximumManifestBytes = 256 * 1024;
    public const int MaximumSignatureBytes = 256 * 1024;
}
