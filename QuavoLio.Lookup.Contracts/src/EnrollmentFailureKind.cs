namespace QuavoLio.Lookup.Contracts;

/// <summary>
/// Closed set of Lookup-owned sign-in outcomes.
/// The Lookup host debug page uses <see cref="EnrollmentFailureCopy"/> to map these to non-secret
/// translation keys without leaking the backend's free-form message.
/// </summary>
public enum EnrollmentFailureKind
{
    /// <summary>No failure (success path, or not yet attempted).</summary>
    None = 0,
    /// <summary>401/403 from the enrollment API.</summary>
    Unauthenticated,
    /// <summary>422 from the enrollment API; invalid server identity.</summary>
    InvalidEntry,
    /// <summary>Transport/timeout/DNS failure while calling the enrollment API.</summary>
    Network,
    /// <summary>5xx from the enrollment API.</summary>
    Unavailable,
    /// <summary>A 200 response whose body disagreed with its HTTP status (desktop DTO rules).</summary>
    InvalidResponse,
    /// <summary>Root secret could not be read/written by the OS secret vault.</summary>
    SecretVault,
    /// <summary>Protected-storage file exists for another install without a matching entitlement row.</summary>
    CrossInstallEntitlementMissing,
    /// <summary>A read/resume operation failed after a root secret was established.</summary>
    RootBootstrap,
}

/// <summary>
/// Pure mapping from <see cref="EnrollmentFailureKind"/> to a non-secret translation key the Lookup
/// host watch/debug page can bind directly (no transport strings, paths, UUIDs, tokens, or
/// backend messages).
/// </summary>
public static class EnrollmentFailureCopy
{
    /// <summary>Returns the translation key for <paramref name="kind"/> (or a generic sign-in failure key for <see langword="null"/>).</summary>
    public static string Key(EnrollmentFailureKind? kind) => kind switch
    {
        EnrollmentFailureKind.Unauthenticated => "error.enrollmentAPI.unauthenticated",
        EnrollmentFailureKind.InvalidEntry => "error.enrollmentAPI.http422",
        EnrollmentFailureKind.Network => "error.enrollmentAPI.network",
        EnrollmentFailureKind.Unavailable => "error.enrollmentAPI.unavailable",
        EnrollmentFailureKind.InvalidResponse => "error.enrollmentAPI.invalidResponse",
        _ => "error.enrollment.failed",
    };
}
