/*
 * Declares the seams of update checking. One verifies a manifest's signature for a channel and
 * decides whether a file counts as trusted code. The other verifies a package and extracts it into
 * a directory, given the begin message and the currently installed version.
 */
using System.Buffers;
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using QuavoLio.Compatibility.Protocol;
using Microsoft.Win32.SafeHandles;

namespace QuavoLio.Compatibility.Platform;

public interface IMachineUpdateTrustVerifier
{
    bool VerifyManifest(
        ReadOnlyMemory<byte> manifest,
        ReadOnlyMemory<byte> signature,
        MachineUpdateChannel channel);
    bool IsTrustedCode(string path);
}

public interface IMachineUpdatePackageVerifier
{
    Task VerifyAndExtractAsync(
        string packagePath,
        string extractionRoot,
        MachineUpdateBegin begin,
        MachineVersion currentVersion,
        CancellationToken cancellationToken);
}
