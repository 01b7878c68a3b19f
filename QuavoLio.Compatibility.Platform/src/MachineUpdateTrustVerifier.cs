using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Platform;

/// <summary>
/// Decides whether a machine update manifest and installed code are trusted, in the mode that this
/// build was signed for: Authenticode (a detached CMS signature by this product's publisher), or
/// SelfVerified (an RSA signature by one of the configured keys).
/// </summary>
public sealed class MachineUpdateTrustVerifier : IMachineUpdateTrustVerifier
{
    private readonly MachineUpdateTrustConfiguration configuration;

    public MachineUpdateTrustVerifier()
        : this(MachineUpdateTrustConfiguration.FromAssembly(typeof(MachineUpdateTrustVerifier).Assembly))
    {
    }

    internal MachineUpdateTrustVerifier(MachineUpdateTrustConfiguration configuration) =>
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

    public bool VerifyManifest(ReadOnlyMemory<byte> manifest, ReadOnlyMemory<byte> signature, MachineUpdateChannel channel)
    {
        if (!Enum.IsDefined(channel) || manifest.IsEmpty || signature.IsEmpty)
        {
            return false;
        }
        if (configuration.RequiresSelfVerifiedSignature)
        {
            return MachineUpdateSignature.Verify(manifest, signature, configuration.PublicKeys);
        }
        try
        {
            var cms = new SignedCms(new ContentInfo(manifest.ToArray()), detached: true);
            cms.Decode(signature.Span);
            cms.CheckSignature(verifySignatureOnly: false);
            var publisher = Environment.ProcessPath is { } host && CompatibilityAuthenticodeVerifier.IsTrustedPublisher(host)
                ? new X509Certificate2(X509Certificate.CreateFromSignedFile(host))
                : null;
            return publisher is not null && cms.SignerInfos.Count == 1 &&
                   cms.SignerInfos[0].Certificate?.Thumbprint == publisher.Thumbprint;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Code that a verified manifest lists by length and hash: self-verified builds trust it through
    /// the manifest; Authenticode builds also require the publisher's signature on the product's own
    /// files, as the installer does, and not on the runtime files beside them.
    /// </summary>
    public bool IsTrustedCode(string path) =>
        File.Exists(path) &&
        (!configuration.AllowsStandaloneCodeTrust ||
         !CompatibilityPathPolicy.IsProductCode(path) ||
         CompatibilityAuthenticodeVerifier.IsTrustedPublisher(path));

    /// <summary>A host in a protected slot, signed by the publisher where code is trusted standalone.</summary>
    public bool IsTrustedInstalledHost(string path) =>
        CompatibilityPathPolicy.IsProtectedHost(path) && IsTrustedCode(path);
}
