namespace QuavoLio.Core.Networking;

/// <summary>Backend-neutral token emitted while a logical provider query may use a network.</summary>
public interface ITranslationQueryIdentity : IDisposable
{
    /// <summary>Unique non-secret logical operation identifier supplied as X-Request-ID.</summary>
    Guid LookupId { get; }
    bool IsOwnerAuthorized => true;
}

/// <summary>Ambient metadata scoped to one provider/query orchestration invocation.</summary>
public sealed class TranslationQueryActivity : ITranslationQueryIdentity
{
    private static readonly AsyncLocal<TranslationQueryActivity?> ambient = new();
    private readonly TranslationQueryActivity? previous;
    private readonly Func<bool>? authorizationGuard;
    private int attempted, disposed;

    private TranslationQueryActivity(Func<bool>? authorizationGuard)
    {
        previous = ambient.Value;
        this.authorizationGuard = authorizationGuard;
        LookupId = Guid.NewGuid();
    }

    public Guid LookupId { get; }
    public bool IsOwnerAuthorized => authorizationGuard?.Invoke() ?? true;
    public bool IsApiAttempted => Volatile.Read(ref attempted) != 0;
    public static TranslationQueryActivity? Current => ambient.Value;

    public static TranslationQueryActivity Begin(Func<bool>? capturedAuthorizationGuard = null)
    {
        var activity = new TranslationQueryActivity(capturedAuthorizationGuard);
        ambient.Value = activity;
        return activity;
    }

    /// <summary>Captures the owner account at a cancellable selection/query boundary.</summary>
    public static Func<bool>? CaptureAuthorizationGuard()
    {
        var captured = ambient.Value;
        var guard = captured?.authorizationGuard;
        if (captured is null || guard is null) return null;
        return () => Volatile.Read(ref captured.disposed) == 0 && guard();
    }

    internal static Func<bool>? CaptureOwnerAuthorizationGuard() => ambient.Value?.authorizationGuard;

    /// <summary>
    /// Checks an account captured at a cancellable queue/cache boundary. Clears stay
    /// ambient; independently captured continuations restore their own snapshot first.
    /// </summary>
    public static void EnsureAuthorizationCurrent(
        Func<bool>? capturedAuthorizationGuard, CancellationToken cancellationToken)
    {
        if (capturedAuthorizationGuard is not null && !capturedAuthorizationGuard())
            throw new TranslationAuthorizationChangedException();
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Marks that the active query truly attempted an external provider request.</summary>
    public static void MarkApiAttempted()
    {
        var activity = ambient.Value;
        if (activity is not null && Volatile.Read(ref activity.disposed) == 0)
            Volatile.Write(ref activity.attempted, 1);
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref disposed, 1);
        if (ReferenceEquals(ambient.Value, this)) ambient.Value = previous;
    }
}

public sealed class TranslationAuthorizationChangedException() :
    OperationCanceledException("The account changed before the translation request could be authorized.");

/// <summary>
/// One-shot authorization decision for a provider query. Lookup transport/provider cancellation
/// remains retryable; affirmative owner/account retirement is terminal at the cancellable boundary.
/// </summary>
internal sealed class TranslationRequestAuthorization(
    Func<bool>? capturedGuard,
    IProductNetworkHealth? health = null,
    ProductNetworkOperation operation = default)
{
    private int interrupted;

    /// <summary>Checks retirement without consuming a lookup-scoped cancellation slot.</summary>
    public void CheckRetirement() => TranslationQueryActivity.EnsureAuthorizationCurrent(capturedGuard, CancellationToken.None);

    public void Check(CancellationToken cancellationToken)
    {
        CheckRetirement();
        if (!cancellationToken.IsCancellationRequested) return;
        Interrupted();
        cancellationToken.ThrowIfCancellationRequested();
    }

    public void Interrupted()
    {
        CheckRetirement();
        if (Interlocked.Exchange(ref interrupted, 1) == 0)
            health?.Failed(operation, ProductNetworkFailure.Interrupted);
    }
}
