/*
 * Declares the auth data and contracts that the session code shares: the token pair with its
 * optional user, the failure kinds carried by AuthException, the session-restore outcomes, the
 * account service interfaces with the invitation variant, and the stores for the refresh token and
 * the signed-in user's identity.
 */
namespace QuavoLio.Core.Auth;

public sealed record AuthUser(string Id, string Email);

/// <summary>
/// User may be null; the refresh path then falls back to the session's user or the stored one.
/// </summary>
public sealed record AuthTokenPair(string AccessToken, string RefreshToken, AuthUser? User);

public enum AuthFailureKind
{
    InvalidCredentials,
    InvalidRefreshToken,
    Network,
    Timeout,
    ServiceUnavailable,
    ServerError,
    ReferralUnavailable
}

public sealed class AuthException(AuthFailureKind kind, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Callers branch on Kind rather than on the message; for instance, the refresh path signs the
    /// account out only on InvalidRefreshToken.
    /// </summary>
    public AuthFailureKind Kind { get; } = kind;
}

public enum SessionRestoreKind
{
    Authenticated,
    SignInRequired,
    ConnectionUnavailable,
    ServiceUnavailable,
    CredentialUnavailable
}

/// <summary>The account service's sign-in, registration and token calls.</summary>
public interface IAuthApiClient
{
    Task<AuthTokenPair> LoginAsync(string email, string password, CancellationToken cancellationToken);
    Task<AuthTokenPair> RegisterAsync(string email, string password, string code, CancellationToken cancellationToken);
    Task<AuthTokenPair> RefreshAsync(string refreshToken, CancellationToken cancellationToken);
    Task<EmailCodeReceipt> SendEmailCodeAsync(string email, string purpose, string locale, CancellationToken cancellationToken);
    Task ResetPasswordAsync(string email, string code, string password, CancellationToken cancellationToken);
    Task LogoutAsync(string refreshToken, CancellationToken cancellationToken);
}

/// <summary>An account service that also registers with an invitation code.</summary>
public interface IInvitationAuthApiClient : IAuthApiClient
{
    /// <summary>
    /// Overloads the base RegisterAsync with an optional invitation code; AuthApiClient sends a
    /// blank code as absent.
    /// </summary>
    Task<AuthTokenPair> RegisterAsync(string email, string password, string code, string? invitationCode, CancellationToken cancellationToken);
}

/// <summary>Protected storage of the rotating refresh token.</summary>
public interface ICredentialStore
{
    /// <summary>
    /// Null means no token is stored; the refresh path also treats a blank value as missing.
    /// </summary>
    Task<string?> ReadRefreshTokenAsync(CancellationToken cancellationToken);
    Task WriteRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken);
    Task DeleteRefreshTokenAsync(CancellationToken cancellationToken);
}

/// <summary>Storage of the signed-in account's public identity.</summary>
public interface IAuthUserStore
{
    ValueTask<AuthUser?> ReadUserAsync(CancellationToken cancellationToken);
    ValueTask WriteUserAsync(AuthUser user, CancellationToken cancellationToken);
    ValueTask DeleteUserAsync(CancellationToken cancellationToken);
}
