/*
 * Immutable snapshot of a token's session, integrity, elevation and identity facts compared by the
 * policies.
 */
namespace QuavoLio.Compatibility.Platform;

public readonly record struct CompatibilityTokenSnapshot(
    int SessionId,
    int IntegrityRid,
    bool IsElevated,
    bool HasLinkedAdministratorToken,
    bool IsInteractive,
    bool IsSystem,
    string? UserSid);
