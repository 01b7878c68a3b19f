/*
 * Keeps signed-in state as an immutable AuthorizationSnapshot that is swapped atomically,
 * alongside a persisted refresh token and an optional stored user. Sign-in, registration, logout
 * and local clearing each bump sessionVersion first, so work in flight from an earlier session can
 * see it is stale. Persistence and publishing then run under mutationGate. Token requests return
 * the current access token or join one shared refresh keyed by session version and authorization
 * generation. Restore reads the stored user and token, forces a refresh and maps failures to
 * SessionRestoreOutcome kinds.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using QuavoLio.Core.Networking;

namespace QuavoLio.Core.Auth;

/// <summary>Owns rotating access/refresh session state and single-flight token refresh.</summary>
public sealed partial class SessionCoordinator : IAccessTokenProvider
{
    private readonly IAuthApiClient authApi;
    private readonly ICredentialStore credentialStore;
    private readonly IAuthUserStore? userStore;
    private readonly CancellationToken applicationLifetimeToken;
    /// <summary>
    /// Guards refreshTask and refreshTaskKey, so both are read and replaced together.
    /// </summary>
    private readonly object refreshGate = new();
    /// <summary>
    /// An async semaphore rather than a lock, because credential writes are awaited while it is
    /// held; it serializes persistence with publishing.
    /// </summary>
    private readonly SemaphoreSlim mutationGate = new(1, 1);
    private readonly Action? onRegistrationAccepted;
    private Task<AuthTokenPair>? refreshTask;
    private RefreshKey refreshTaskKey;
    /// <summary>
    /// Incremented by each sign-in, registration, logout and clear; an operation compares the value
    /// it captured to detect that a newer one started.
    /// </summary>
    private long sessionVersion;
    /// <summary>
    /// Starts unauthenticated at generation 0 and is only ever replaced whole, so readers see a
    /// token, session and generation that belong together.
    /// </summary>
    private AuthorizationSnapshot authorization = new(null, new(false), 0);
    /// <summary>
    /// The last server-side logout revocation; AuthenticateAsync waits for it before starting a new
    /// sign-in.
    /// </summary>
    private Task pendingLogoutRevocation = Task.CompletedTask;

    public SessionCoordinator(
        IAuthApiClient authApi,
        ICredentialStore credentialStore,
        IAuthUserStore? userStore = null,
        CancellationToken applicationLifetimeToken = default,
        Action? onRegistrationAccepted = null)
    {
        this.authApi = authApi ?? throw new ArgumentNullException(nameof(authApi));
        this.credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        // With no explicit user store, the credential store is used if it also stores users; with
        // neither, user reads return null and writes and deletes do nothing.
        this.userStore = userStore ?? credentialStore as IAuthUserStore;
        this.applicationLifetimeToken = applicationLifetimeToken;
        this.onRegistrationAccepted = onRegistrationAccepted;
    }

    public AuthSession Session => Volatile.Read(ref authorization).Session;

    public Func<bool> CaptureAuthorizationGuard(string expectedUserId)
    {
        // The snapshot is captured now, and the returned check compares it with the snapshot
        // current at call time. Example: logging out and back in as the same user raises
        // Generation twice, so the guard turns false, while a publish that keeps the same
        // authenticated owner leaves it true.
        var captured = Volatile.Read(ref authorization);
        return () =>
        {
            var current = Volatile.Read(ref authorization);
            return !string.IsNullOrWhiteSpace(expectedUserId)
                && captured.Session.IsAuthenticated
                && !string.IsNullOrWhiteSpace(captured.AccessToken)
                && string.Equals(captured.OwnerId, expectedUserId, StringComparison.Ordinal)
                && current.Session.IsAuthenticated
                && !string.IsNullOrWhiteSpace(current.AccessToken)
                && current.Generation == captured.Generation
                && string.Equals(current.OwnerId, expectedUserId, StringComparison.Ordinal);
        };
    }

    public AuthUser? CachedUser { get; private set; }
    /// <summary>
    /// Only RestoreAsync sets this, and only ever raises it to true.
    /// </summary>
    public bool HasPriorSignInEvidence { get; private set; }

    public event Action<AuthSession>? SessionChanged;

    /// <summary>Returns a token that can live through a longer provider operation.</summary>
    public async ValueTask<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        var state = Volatile.Read(ref authorization);
        if (!forceRefresh && state.AccessToken is { Length: > 0 } token) return token;

        // WaitAsync cancels only this caller's wait; the shared refresh keeps running for anyone
        // else joined to it.
        await GetOrStartRefresh().WaitAsync(cancellationToken);
        // The token is read back from the published snapshot, not from the refresh task's result,
        // and an empty one becomes an InvalidRefreshToken failure.
        var refreshed = Volatile.Read(ref authorization).AccessToken;
        return refreshed is { Length: > 0 }
            ? refreshed
            : throw new AuthException(AuthFailureKind.InvalidRefreshToken, "No active account token is available.", null);
    }

    public Task<AuthSession> RegisterAsync(string email, string password, string code, CancellationToken cancellationToken)
        => RegisterAsync(email, password, code, null, cancellationToken);

    public Task<AuthSession> RegisterAsync(
        string email,
        string password,
        string code,
        string? invitationCode,
        CancellationToken cancellationToken)
        => AuthenticateAsync(
            token => authApi is IInvitationAuthApiClient invitationApi
                ? invitationApi.RegisterAsync(email, password, code, invitationCode, token)
                : string.IsNullOrWhiteSpace(invitationCode)
                    ? authApi.RegisterAsync(email, password, code, token)
                    : Task.FromException<AuthTokenPair>(new AuthException(
                        AuthFailureKind.ReferralUnavailable,
                        "This authentication client does not support invitation codes.",
                        null)),
            cancellationToken,
            isRegistration: true);

    public Task<EmailCodeReceipt> SendEmailCodeAsync(string email, string purpose, string locale, CancellationToken cancellationToken)
        => authApi.SendEmailCodeAsync(email, purpose, locale, cancellationToken);

    public Task ResetPasswordAsync(string email, string code, string password, CancellationToken cancellationToken)
        => authApi.ResetPasswordAsync(email, code, password, cancellationToken);

    public Task<AuthSession> LoginAsync(string email, string password, CancellationToken cancellationToken)
        => AuthenticateAsync(token => authApi.LoginAsync(email, password, token), cancellationToken);

    public async Task<SessionRestoreOutcome> RestoreAsync(CancellationToken cancellationToken)
    {
        // Both are captured up front so every later step can tell whether a sign-in, logout or
        // publish happened meanwhile.
        var restoreVersion = Volatile.Read(ref sessionVersion);
        var startingAuthorization = Volatile.Read(ref authorization);
        try
        {
            // The stored user is loaded only while signed out, so an active session's state is not
            // disturbed.
            if (!Session.IsAuthenticated)
            {
                try
                {
                    var user = await ReadUserAsync(cancellationToken);
                    // A session change during the read makes its result stale; the current state
                    // is reported instead.
                    if (restoreVersion != Volatile.Read(ref sessionVersion)) return CurrentRestoreOutcome();
                    CachedUser = user;
                    // Evidence needs a user with both a non-blank Id and Email.
                    HasPriorSignInEvidence |= CachedUser is not null
                        && !string.IsNullOrWhiteSpace(CachedUser.Id)
                        && !string.IsNullOrWhiteSpace(CachedUser.Email);
                }
                catch (Exception ex) when (IsCredentialStoreFailure(ex))
                {
                    // An unreadable user record is not fatal: the cached user is dropped and
                    // restore goes on to the refresh token.
                    if (restoreVersion != Volatile.Read(ref sessionVersion)) return CurrentRestoreOutcome();
                    CachedUser = null;
                }
            }
            var stored = await credentialStore.ReadRefreshTokenAsync(cancellationToken);
            if (restoreVersion != Volatile.Read(ref sessionVersion)) return CurrentRestoreOutcome();
            if (stored is null)
            {
                // With no stored token the coordinator signs out locally. Under the gate it
                // rechecks both the version and the exact snapshot reference, so any publish since
                // the start leaves the state untouched.
                await mutationGate.WaitAsync(cancellationToken);
                try
                {
                    if (restoreVersion != Volatile.Read(ref sessionVersion) ||
                        !ReferenceEquals(startingAuthorization, Volatile.Read(ref authorization)))
                    {
                        return CurrentRestoreOutcome();
                    }
                    CachedUser = null;
                    PublishAuthorization(null, new(false));
                    return CurrentRestoreOutcome();
                }
                finally { mutationGate.Release(); }
            }
            // The forced refresh both validates the stored token and fills in the access token.
            _ = await GetAccessTokenAsync(forceRefresh: true, cancellationToken);
            return CurrentRestoreOutcome();
        }
        catch (Exception) when (
            !cancellationToken.IsCancellationRequested &&
            restoreVersion != Volatile.Read(ref sessionVersion))
        {
            return CurrentRestoreOutcome();
        }
        catch (TranslationAuthorizationChangedException) when (!cancellationToken.IsCancellationRequested)
        {
            return CurrentRestoreOutcome();
        }
        catch (AuthException ex) when (ex.Kind == AuthFailureKind.InvalidRefreshToken)
        {
            // The refresh token was rejected, so the outcome reflects whatever state is published
            // now.
            return CurrentRestoreOutcome();
        }
        catch (AuthException ex) when (
            ex.Kind is AuthFailureKind.Network or AuthFailureKind.Timeout)
        {
            // Network failures keep the current Session in the outcome along with a retry message.
            return new(SessionRestoreKind.ConnectionUnavailable, Session,
                "Connection unavailable. Check your connection and retry.");
        }
        catch (AuthException ex) when (
            ex.Kind is AuthFailureKind.ServiceUnavailable or AuthFailureKind.ServerError)
        {
            return new(SessionRestoreKind.ServiceUnavailable, Session,
                "The account service is unavailable. Retry shortly.");
        }
        catch (Exception ex) when (IsCredentialStoreFailure(ex))
        {
            return new(
                SessionRestoreKind.CredentialUnavailable,
                Session,
                "Windows could not read the saved account. Retry or sign in again.");
        }
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        // The version is bumped before waiting on the gate, so in-flight sign-ins and restores see
        // they are stale as early as possible.
        Interlocked.Increment(ref sessionVersion);
        await mutationGate.WaitAsync(cancellationToken);
        string? refreshToken;
        try
        {
            // The token is read before it is deleted so the server can still be asked to revoke
            // it.
            refreshToken = await credentialStore.ReadRefreshTokenAsync(cancellationToken);
            await credentialStore.DeleteRefreshTokenAsync(cancellationToken);
            await DeleteUserAsync(cancellationToken);
            CachedUser = null;
            if (!string.IsNullOrWhiteSpace(refreshToken))
                Volatile.Write(ref pendingLogoutRevocation, RevokeLogoutAsync(refreshToken));
            PublishAuthorization(null, new(false));
        }
        finally { mutationGate.Release(); }
    }

    private async Task RevokeLogoutAsync(string refreshToken)
    {
        // Revocation is best effort: network, auth and cancellation failures are swallowed, since
        // local sign-out has already happened.
        try { await authApi.LogoutAsync(refreshToken, applicationLifetimeToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is AuthException or HttpRequestException or OperationCanceledException) { }
    }

    public async Task ClearLocalSessionAsync(CancellationToken cancellationToken)
    {
        // Same sequence as LogoutAsync, but with no server revocation.
        Interlocked.Increment(ref sessionVersion);
        await mutationGate.WaitAsync(cancellationToken);
        try
        {
            await credentialStore.DeleteRefreshTokenAsync(cancellationToken);
            await DeleteUserAsync(cancellationToken);
            CachedUser = null;
            PublishAuthorization(null, new(false));
        }
        finally { mutationGate.Release(); }
    }

    private async Task<AuthSession> AuthenticateAsync(
        Func<CancellationToken, Task<AuthTokenPair>> authenticate,
        CancellationToken cancellationToken,
        bool isRegistration = false)
    {
        var operationVersion = Interlocked.Increment(ref sessionVersion);
        // The new sign-in starts only after any earlier logout revocation has finished.
        await Volatile.Read(ref pendingLogoutRevocation).WaitAsync(cancellationToken);
        ThrowIfSessionChanged(operationVersion);
        // The network call runs outside mutationGate, so a logout is not blocked behind it.
        var tokens = await authenticate(cancellationToken);
        await mutationGate.WaitAsync(cancellationToken);
        try
        {
            // Checking after each await lets a newer logout or sign-in win. Because that operation
            // bumped the version before queueing on mutationGate, it runs its own writes after
            // this one releases.
            ThrowIfSessionChanged(operationVersion);
            // Fires only while this registration is still current, and before anything is
            // persisted.
            if (isRegistration) onRegistrationAccepted?.Invoke();
            await credentialStore.WriteRefreshTokenAsync(tokens.RefreshToken, cancellationToken);
            ThrowIfSessionChanged(operationVersion);
            await WriteUserAsync(tokens.User, cancellationToken);
            ThrowIfSessionChanged(operationVersion);
            CachedUser = null;
            PublishAuthorization(tokens.AccessToken, new(true, tokens.User));
        }
        finally { mutationGate.Release(); }
        // Read after the gate is released, so it can already reflect a later change.
        return Session;
    }

    private Task<AuthTokenPair> GetOrStartRefresh()
    {
        TaskCompletionSource<AuthTokenPair>? completion = null;
        RefreshKey key;
        Task<AuthTokenPair> task;
        lock (refreshGate)
        {
            // Example: two callers under the same version and generation share one task. After a
            // sign-in bumps the version, the next caller starts a fresh refresh even if the old
            // one is still pending.
            key = new(Volatile.Read(ref sessionVersion), Volatile.Read(ref authorization).Generation);
            // Refresh tokens rotate exactly once. Do not share refreshTask across a restore/sign-in boundary.
            if (refreshTask is null || refreshTaskKey != key)
            {
                // Continuations run asynchronously, so completing the refresh does not run waiters
                // inline on the completing thread.
                completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
                refreshTask = completion.Task;
                refreshTaskKey = key;
            }
            task = refreshTask;
        }
        // The refresh is started outside the lock, and only by the caller that created the
        // completion.
        if (completion is not null) _ = CompleteRefreshAsync(completion, key);
        return task;
    }

    private void PublishAuthorization(string? accessToken, AuthSession session)
    {
        AuthorizationSnapshot observed, next;
        do
        {
            observed = Volatile.Read(ref authorization);
            var nextOwnerId = session.IsAuthenticated ? session.User?.Id : null;
            // Generation changes only when the signed-in flag or the owner id changes. Example:
            // signed out at 0, login as user a gives 1, republishing a stays 1, logout gives 2.
            var ownerChanged =
                observed.Session.IsAuthenticated != session.IsAuthenticated ||
                !string.Equals(observed.OwnerId, nextOwnerId, StringComparison.Ordinal);
            next = new(
                session.IsAuthenticated ? accessToken : null,
                session,
                ownerChanged ? observed.Generation + 1 : observed.Generation);
        } while (!ReferenceEquals(Interlocked.CompareExchange(ref authorization, next, observed), observed));
        // Raised after the swap has landed; callers here hold mutationGate at that point.
        SessionChanged?.Invoke(session);
    }

    private SessionRestoreOutcome CurrentRestoreOutcome()
    {
        var session = Volatile.Read(ref authorization).Session;
        return new(
            session.IsAuthenticated ? SessionRestoreKind.Authenticated : SessionRestoreKind.SignInRequired,
            session,
            null);
    }

    /// <summary>
    /// Throws when either the session version or the authorization generation has moved.
    /// RestoreAsync treats the exception it raises as reporting the current state, unless the
    /// caller canceled.
    /// </summary>
    private void ThrowIfRefreshChanged(long expectedVersion, long expectedGeneration)
    {
        if (expectedVersion != Volatile.Read(ref sessionVersion) ||
            expectedGeneration != Volatile.Read(ref authorization).Generation)
        {
            throw new TranslationAuthorizationChangedException();
        }
    }

    private void ThrowIfSessionChanged(long expectedVersion)
    {
        if (expectedVersion != Volatile.Read(ref sessionVersion))
        {
            throw new OperationCanceledException("Authentication session changed while the request was in flight.");
        }
    }

    /// <summary>
    /// These exception types count as the saved account being unreadable rather than as a sign-in
    /// failure.
    /// </summary>
    private static bool IsCredentialStoreFailure(Exception error)
        => error is
            IOException or
            InvalidDataException or
            UnauthorizedAccessException or
            Win32Exception or
            CryptographicException;

    private ValueTask<AuthUser?> ReadUserAsync(CancellationToken cancellationToken) =>
        userStore?.ReadUserAsync(cancellationToken) ?? ValueTask.FromResult<AuthUser?>(null);

    private ValueTask WriteUserAsync(AuthUser? user, CancellationToken cancellationToken) =>
        user is null || userStore is null
            ? ValueTask.CompletedTask
            : userStore.WriteUserAsync(user, cancellationToken);

    private ValueTask DeleteUserAsync(CancellationToken cancellationToken) =>
        userStore?.DeleteUserAsync(cancellationToken) ?? ValueTask.CompletedTask;

    /// <summary>
    /// Value equality on both fields is what the != in GetOrStartRefresh compares.
    /// </summary>
    private readonly record struct RefreshKey(
        long SessionVersion,
        long AuthorizationGeneration);

    private sealed record AuthorizationSnapshot(
        string? AccessToken,
        AuthSession Session,
        long Generation)
    {
        /// <summary>
        /// Null whenever signed out, so ownership comparisons treat all signed-out states alike.
        /// </summary>
        public string? OwnerId => Session.IsAuthenticated ? Session.User?.Id : null;
    }
}
