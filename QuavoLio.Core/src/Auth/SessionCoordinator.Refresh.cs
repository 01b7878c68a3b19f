/*
 * Runs the one shared token refresh behind SessionCoordinator. It reads the stored refresh token
 * and calls the account service. On success it stores the rotated token and the user and publishes
 * the new access token; if the token is rejected, it clears the stored credentials and publishes a
 * signed-out state. Each write runs under mutationGate after a check that the key's session
 * version and authorization generation are unchanged, and the completion source hands the outcome
 * to every waiter.
 */
namespace QuavoLio.Core.Auth;

public sealed partial class SessionCoordinator
{
    /// <summary>
    /// Rotates the stored refresh token once for every caller waiting on <paramref name="completion"/>.
    /// A sign-in, sign-out or account change during the call discards its result; a rejected refresh
    /// token signs the account out.
    /// </summary>
    private async Task CompleteRefreshAsync(TaskCompletionSource<AuthTokenPair> completion, RefreshKey key)
    {
        try
        {
            var refreshToken = await credentialStore.ReadRefreshTokenAsync(applicationLifetimeToken).ConfigureAwait(false);
            // A sign-in or sign-out during the read makes the token stale, so the check comes
            // before the token is used.
            ThrowIfRefreshChanged(key.SessionVersion, key.AuthorizationGeneration);
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new AuthException(AuthFailureKind.InvalidRefreshToken, "No refresh token is stored.");
            }
            AuthTokenPair tokens;
            try
            {
                tokens = await authApi.RefreshAsync(refreshToken, applicationLifetimeToken).ConfigureAwait(false);
            }
            catch (AuthException ex) when (ex.Kind == AuthFailureKind.InvalidRefreshToken)
            {
                // Sign-out takes the same gate as other mutations and rechecks the key, so a
                // session replaced during the call is not cleared.
                await mutationGate.WaitAsync(applicationLifetimeToken).ConfigureAwait(false);
                try
                {
                    ThrowIfRefreshChanged(key.SessionVersion, key.AuthorizationGeneration);
                    await credentialStore.DeleteRefreshTokenAsync(applicationLifetimeToken).ConfigureAwait(false);
                    await DeleteUserAsync(applicationLifetimeToken).ConfigureAwait(false);
                    PublishAuthorization(null, new(false));
                }
                finally { mutationGate.Release(); }
                // The rejection is rethrown after sign-out so that the outer catch fails the
                // completion with it.
                throw;
            }
            await mutationGate.WaitAsync(applicationLifetimeToken).ConfigureAwait(false);
            try
            {
                ThrowIfRefreshChanged(key.SessionVersion, key.AuthorizationGeneration);
                await credentialStore.WriteRefreshTokenAsync(tokens.RefreshToken, applicationLifetimeToken).ConfigureAwait(false);
                // The user is taken from the response first, then from the current session, then
                // from storage.
                var user = tokens.User ?? Session.User ?? await ReadUserAsync(applicationLifetimeToken).ConfigureAwait(false);
                await WriteUserAsync(user, applicationLifetimeToken).ConfigureAwait(false);
                CachedUser = null;
                PublishAuthorization(tokens.AccessToken, new(true, user));
            }
            finally { mutationGate.Release(); }
            // TrySetResult and TrySetException do not throw if the completion is already settled.
            completion.TrySetResult(tokens);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
        finally
        {
            // The shared slot is cleared only while it still holds this refresh, so a newer
            // refresh started in the meantime stays shared.
            lock (refreshGate)
            {
                if (ReferenceEquals(refreshTask, completion.Task)) refreshTask = null;
            }
        }
    }
}
