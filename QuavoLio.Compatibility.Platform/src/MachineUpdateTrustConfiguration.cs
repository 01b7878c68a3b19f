/*
 * Builds update trust settings either from assembly metadata or from a caller-supplied key set.
 * Missing or 'authenticode' metadata selects Authenticode mode with no keys, 'selfverified' or
 * 'self-verified' selects SelfVerified mode and requires a key list, and any other value throws.
 * In SelfVerified mode every key must be base64 SubjectPublicKeyInfo for an RSA key of at least
 * 2048 bits, under an id limited to letters, digits, '-', '_' and '.'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace QuavoLio.Compatibility.Platform;

public enum MachineUpdateTrustMode
{
    Authenticode,
    SelfVerified
}

public sealed class MachineUpdateTrustConfiguration
{
    private MachineUpdateTrustConfiguration(
        MachineUpdateTrustMode mode,
        IReadOnlyDictionary<string, string> publicKeys)
    {
        Mode = mode;
        PublicKeys = publicKeys;
    }

    public MachineUpdateTrustMode Mode { get; }
    public IReadOnlyDictionary<string, string> PublicKeys { get; }
    /// <summary>
    /// The two flags are derived from Mode and exclude each other: exactly one is true for each
    /// mode.
    /// </summary>
    public bool RequiresSelfVerifiedSignature => Mode == MachineUpdateTrustMode.SelfVerified;
    public bool AllowsStandaloneCodeTrust => Mode == MachineUpdateTrustMode.Authenticode;

    public static MachineUpdateTrustConfiguration FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Only metadata entries with a non-null value are kept; ToDictionary throws
        // ArgumentException if the same key appears twice.
        var metadata = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(value => value.Value is not null)
            .ToDictionary(value => value.Key, value => value.Value!, StringComparer.Ordinal);
        var modeValue = metadata.GetValueOrDefault("QuavoLio.MachineUpdateTrustMode");
        if (string.IsNullOrWhiteSpace(modeValue) ||
            modeValue.Equals("authenticode", StringComparison.OrdinalIgnoreCase))
        {
            return new MachineUpdateTrustConfiguration(
                MachineUpdateTrustMode.Authenticode,
                new Dictionary<string, string>(StringComparer.Ordinal));
        }

        if (!modeValue.Equals("selfverified", StringComparison.OrdinalIgnoreCase) &&
            !modeValue.Equals("self-verified", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The machine update trust mode is invalid.");
        }

        return new MachineUpdateTrustConfiguration(
            MachineUpdateTrustMode.SelfVerified,
            ParsePublicKeys(metadata.GetValueOrDefault("QuavoLio.MachineUpdatePublicKeys")));
    }

    /// <summary>
    /// Validates the supplied keys and copies them into a new ordinal dictionary, so later changes
    /// to the caller's dictionary do not affect the configuration.
    /// </summary>
    public static MachineUpdateTrustConfiguration CreateSelfVerified(
        IReadOnlyDictionary<string, string> publicKeys)
    {
        return new MachineUpdateTrustConfiguration(
            MachineUpdateTrustMode.SelfVerified,
            ValidatePublicKeys(publicKeys));
    }

    /// <summary>
    /// Parses 'id:base64;id:base64' text: entries are trimmed, empty entries are skipped and each
    /// entry splits at its first colon. For example, 'main:AAAA; backup:BBBB' yields two ids, while
    /// ':AAAA', 'main:' or a repeated id throws.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParsePublicKeys(string? encodedKeys)
    {
        var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(encodedKeys))
        {
            throw new InvalidOperationException("Self-verified machine updates require a public key.");
        }

        foreach (var entry in encodedKeys.Split(
                     ';',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = entry.IndexOf(':');
            // separator <= 0 rejects a missing colon (-1) or an empty id, and the second test
            // rejects an empty key.
            if (separator <= 0 || separator == entry.Length - 1)
            {
                throw new InvalidOperationException("The machine update public key set is invalid.");
            }

            var keyId = entry[..separator];
            if (!IsValidKeyId(keyId) || !parsed.TryAdd(keyId, entry[(separator + 1)..]))
            {
                throw new InvalidOperationException("The machine update public key set is invalid.");
            }
        }

        // Parsed keys still go through ValidatePublicKeys, so a bad key surfaces here as
        // ArgumentException, not InvalidOperationException.
        return ValidatePublicKeys(parsed);
    }

    private static IReadOnlyDictionary<string, string> ValidatePublicKeys(
        IReadOnlyDictionary<string, string> publicKeys)
    {
        ArgumentNullException.ThrowIfNull(publicKeys);
        // An empty set is refused, and every SelfVerified configuration is built through this
        // method, so it always has at least one key.
        if (publicKeys.Count == 0)
        {
            throw new ArgumentException(
                "At least one machine update public key is required.",
                nameof(publicKeys));
        }

        var validated = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in publicKeys)
        {
            if (!IsValidKeyId(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
            {
                throw new ArgumentException(
                    "The machine update public key set is invalid.",
                    nameof(publicKeys));
            }

            // Importing each key once here catches malformed or non-RSA keys when the
            // configuration is built, not at the first verification.
            try
            {
                using var rsa = RSA.Create();
                var bytes = Convert.FromBase64String(pair.Value);
                rsa.ImportSubjectPublicKeyInfo(bytes, out var read);
                // Trailing bytes after the key structure, or a key below 2048 bits, reject it;
                // this is the same floor that signature verification applies.
                if (read != bytes.Length || rsa.KeySize < 2048)
                {
                    throw new ArgumentException(
                        "The machine update RSA public key is too weak.",
                        nameof(publicKeys));
                }
            }
            catch (FormatException exception)
            {
                throw new ArgumentException(
                    "The machine update public key is not valid base64.",
                    nameof(publicKeys),
                    exception);
            }
            catch (CryptographicException exception)
            {
                throw new ArgumentException(
                    "The machine update public key is invalid.",
                    nameof(publicKeys),
                    exception);
            }

            validated.Add(pair.Key, pair.Value);
        }

        return validated;
    }

    /// <summary>
    /// Key ids are 1 to 64 ASCII letters, digits, '-', '_' or '.', so an id can never contain the
    /// ':' or ';' used by the metadata format.
    /// </summary>
    private static bool IsValidKeyId(string keyId)
    {
        return keyId.Length is >= 1 and <= 64 &&
               keyId.All(character =>
                   character is >= 'A' and <= 'Z' or
                   >= 'a' and <= 'z' or
                   >= '0' and <= '9' or
                   '-' or '_' or '.');
    }
}
