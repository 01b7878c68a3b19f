/*
 * Immutable record pairing an authentication flag with an optional user.
 */
namespace QuavoLio.Core.Auth;

public sealed record AuthSession(
    bool IsAuthenticated,
    AuthUser? User = null);
