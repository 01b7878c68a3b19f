/*
 * Creates and verifies detached manifest signatures: an RSA PKCS#1 v1.5 SHA-256 signature over the
 * raw manifest bytes, wrapped in a small JSON envelope that names the algorithm and a key id. The
 * key id selects one of the supplied base64 SubjectPublicKeyInfo keys. Verify returns false for
 * malformed envelopes, unknown key ids and signatures that do not match instead of throwing.
 * Create writes the envelope with the same serializer options that Verify uses for its
 * byte-for-byte check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavoLio.Compatibility.Platform;

internal static class MachineUpdateSignature
{
    private const string Algorithm = "rsa-sha256";
    /// <summary>
    /// Case-sensitive names, no unknown members and compact output let a re-serialized envelope be
    /// compared byte for byte with its input.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = false
    };

    public static bool Verify(
        ReadOnlyMemory<byte> manifest,
        ReadOnlyMemory<byte> signature,
        IReadOnlyDictionary<string, string> publicKeys)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<SignatureEnvelope>(signature.Span, JsonOptions);
            if (envelope is null || !string.Equals(envelope.Algorithm, Algorithm, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(envelope.KeyId) ||
                !publicKeys.TryGetValue(envelope.KeyId, out var publicKeyBase64) ||
                !signature.Span.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions)))
            {
                return false;
            }

            var publicKey = Convert.FromBase64String(publicKeyBase64);
            var signatureBytes = Convert.FromBase64String(envelope.Signature);
            using var rsa = RSA.Create();
            // read must equal the key length so trailing bytes after the key structure fail, and
            // keys below 2048 bits are refused.
            rsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
            return read == publicKey.Length &&
                   rsa.KeySize >= 2048 &&
                   rsa.VerifyData(
                       manifest.Span,
                       signatureBytes,
                       HashAlgorithmName.SHA256,
                       RSASignaturePadding.Pkcs1);
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    public static byte[] Create(
        ReadOnlySpan<byte> manifest,
        RSA signingKey,
        string keyId)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        // Applies the same 2048-bit floor and non-blank key id that Verify demands.
        if (signingKey.KeySize < 2048 || string.IsNullOrWhiteSpace(keyId))
        {
            throw new ArgumentException("The machine update signing key is invalid.");
        }

        var signature = signingKey.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(
            new SignatureEnvelope
            {
                Algorithm = Algorithm,
                KeyId = keyId,
                Signature = Convert.ToBase64String(signature)
            },
            JsonOptions);
    }

    private sealed class SignatureEnvelope
    {
        [JsonPropertyName("algorithm")]
        public string Algorithm { get; init; } = string.Empty;

        [JsonPropertyName("keyId")]
        public string KeyId { get; init; } = string.Empty;

        [JsonPropertyName("signature")]
        public string Signature { get; init; } = string.Empty;
    }
}
