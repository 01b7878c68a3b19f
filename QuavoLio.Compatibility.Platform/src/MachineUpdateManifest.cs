/*
 * Accepts an update manifest only when its bytes equal what the serializer produces for the
 * deserialized document. Differences in whitespace, key order or escaping, and unknown members,
 * all fail. ParseCanonical deserializes into the private Document types and checks the schema
 * version, the enum names, the version and each file entry. It then re-serializes and compares.
 * ToCanonicalBytes builds the same Document shape from a manifest's values with the same options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Platform;

/// <summary>
/// Thrown for an invalid or non-canonical manifest. A JSON syntax error is kept as the inner
/// exception.
/// </summary>
public sealed class MachineUpdateException(string message, Exception? innerException = null)
    : Exception(message, innerException);

public sealed record MachineUpdateManifestFile(string Path, long Length, string Sha256);

/// <summary>
/// The signed description of a machine update. Only its canonical form is accepted: the exact
/// bytes that this type writes back, so that the signature covers one meaning only.
/// </summary>
public sealed record MachineUpdateManifest(
    MachineUpdateProduct Product,
    MachineUpdateChannel Channel,
    MachineVersion Version,
    ushort MinimumRuntimeRevision,
    ushort MaximumRuntimeRevision,
    IReadOnlyList<MachineUpdateManifestFile> Files)
{
    /// <summary>
    /// Unknown members fail at deserialization, and compact output is the form the canonical
    /// comparison expects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = false
    };

    public static MachineUpdateManifest ParseCanonical(ReadOnlySpan<byte> bytes)
    {
        Document? document;
        try
        {
            document = JsonSerializer.Deserialize<Document>(bytes, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new MachineUpdateException("The machine update manifest is invalid.", exception);
        }
        // Suppose a document differs only by a space after a colon. It deserializes fine, but the
        // re-serialized bytes lack the space, so SequenceEqual fails. Enum.IsDefined after
        // TryParse rejects numeric strings such as "7", which TryParse accepts even when no member
        // has that value. Each file needs a non-blank path, a positive length and exactly 64 hex
        // digits.
        if (document is null || document.SchemaVersion != 1 ||
            !Enum.TryParse<MachineUpdateProduct>(document.Product, out var product) || !Enum.IsDefined(product) ||
            !Enum.TryParse<MachineUpdateChannel>(document.Channel, out var channel) || !Enum.IsDefined(channel) ||
            !MachineVersion.TryParse(document.Version, out var version) ||
            document.Files is not { Length: > 0 } files ||
            files.Any(file => file is null || string.IsNullOrWhiteSpace(file.Path) || file.Length <= 0 ||
                file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit)) ||
            !bytes.SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions)))
        {
            throw new MachineUpdateException("The machine update manifest is not canonical.");
        }
        // File entries are copied into new records in a new array.
        return new MachineUpdateManifest(product, channel, version, document.MinimumRuntimeRevision,
            document.MaximumRuntimeRevision, files.Select(file => new MachineUpdateManifestFile(file.Path, file.Length, file.Sha256)).ToArray());
    }

    /// <summary>The canonical bytes of this manifest, as a package's signer writes them.</summary>
    public byte[] ToCanonicalBytes() => JsonSerializer.SerializeToUtf8Bytes(new Document
    {
        SchemaVersion = 1,
        Product = Product.ToString(),
        Channel = Channel.ToString(),
        Version = Version.ToString(),
        MinimumRuntimeRevision = MinimumRuntimeRevision,
        MaximumRuntimeRevision = MaximumRuntimeRevision,
        Files = Files.Select(file => new FileDocument { Path = file.Path, Length = file.Length, Sha256 = file.Sha256 }).ToArray()
    }, JsonOptions);

    /// <summary>
    /// JsonPropertyName fixes the key names, and declaration order fixes the key order on output,
    /// which the byte comparison depends on.
    /// </summary>
    private sealed class Document
    {
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
        [JsonPropertyName("product")] public string Product { get; init; } = string.Empty;
        [JsonPropertyName("channel")] public string Channel { get; init; } = string.Empty;
        [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
        [JsonPropertyName("minimumRuntimeRevision")] public ushort MinimumRuntimeRevision { get; init; }
        [JsonPropertyName("maximumRuntimeRevision")] public ushort MaximumRuntimeRevision { get; init; }
        /// <summary>
        /// Nullable, so that a missing or null files member fails the non-empty check.
        /// </summary>
        [JsonPropertyName("files")] public FileDocument[]? Files { get; init; }
    }

    private sealed class FileDocument
    {
        [JsonPropertyName("path")] public string Path { get; init; } = string.Empty;
        [JsonPropertyName("length")] public long Length { get; init; }
        [JsonPropertyName("sha256")] public string Sha256 { get; init; } = string.Empty;
    }
}
