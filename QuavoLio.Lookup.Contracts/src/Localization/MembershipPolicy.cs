/*
 * Reads the free quota limit once from a JSON resource embedded in this assembly, when the static
 * property is first initialized. Load throws InvalidOperationException if the resource is absent,
 * deserializes to null, or holds a limit of zero or less.
 */
using System.Text.Json;

namespace QuavoLio.Lookup.Contracts.Localization;

public static class MembershipPolicy
{
    private const string ResourceName = "QuavoLio.Lookup.Contracts.membership-policy.json";

    /// <summary>
    /// An exception in Load surfaces as TypeInitializationException on first access to this class.
    /// </summary>
    public static int FreeQuotaLimit { get; } = Load().FreeQuotaLimit;

    private static PolicyDocument Load()
    {
        using Stream stream = typeof(MembershipPolicy).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Missing embedded membership policy resource '{ResourceName}'.");

        // Web defaults match names case-insensitively, so a key such as freeQuotaLimit binds to
        // FreeQuotaLimit.
        PolicyDocument? document = JsonSerializer.Deserialize<PolicyDocument>(
            stream,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));

        if (document is null)
        {
            throw new InvalidOperationException("Embedded membership policy is empty.");
        }

        // A missing key binds the record parameter to 0, so this check also rejects a document
        // that omits the limit.
        if (document.FreeQuotaLimit <= 0)
        {
            throw new InvalidOperationException(
                "Embedded membership policy has an invalid Free quota limit.");
        }

        return document;
    }

    private sealed record PolicyDocument(int FreeQuotaLimit);
}
