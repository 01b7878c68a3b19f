/*
 * Session-restore result whose IsTerminal is true only for the Authenticated or SignInRequired
 * kinds.
 */
namespace QuavoLio.Core.Auth;

public sealed record SessionRestoreOutcome(
    SessionRestoreKind Kind,
    AuthSession? Session,
    string? Message)
{
    public bool IsTerminal => Kind is SessionRestoreKind.Authenticated or SessionRestoreKind.SignInRequired;
}
