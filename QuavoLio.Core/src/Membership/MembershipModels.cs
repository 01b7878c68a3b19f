namespace QuavoLio.Core.Membership;

public sealed record MembershipQuota(
    MembershipQuotaMode Mode,
    int? Used,
    int? Limit,
    int? Remaining,
    DateTimeOffset? PeriodStart,
    DateTimeOffset? ResetAt)
{
    /// <summary>
    /// True only when the mode is Unlimited and all five metered fields are absent.
    /// </summary>
    public bool HasUnlimitedShape =>
        Mode == MembershipQuotaMode.Unlimited &&
        Used is null && Limit is null && Remaining is null &&
        PeriodStart is null && ResetAt is null;
}

/// <summary>Entitlement expiries stay on the server clock; Core never compares them with local time.</summary>
public sealed record MembershipEntitlement(
    DateTimeOffset? ProExpiresAt,
    DateTimeOffset? SeedGrantedAt,
    double LiteRemainingSeconds = 0,
    MembershipLiteState LiteState = MembershipLiteState.None,
    DateTimeOffset? LiteResumesAt = null,
    DateTimeOffset? LiteExpiresAt = null,
    bool HasLitePayload = false)
{
    /// <summary>True only when every Lite field has its wire-absent/null state.</summary>
    public bool HasNoLiteState =>
        LiteRemainingSeconds == 0 &&
        LiteState == MembershipLiteState.None &&
        LiteResumesAt is null &&
        LiteExpiresAt is null;

    /// <summary>
    /// A present Lite payload is numerically usable only when remaining seconds is finite and
    /// non-negative.  Expiry-time comparisons happen in <see cref="MembershipStatus"/> using server time.
    /// </summary>
    public bool HasValidLiteNumbers =>
        double.IsFinite(LiteRemainingSeconds) && LiteRemainingSeconds >= 0;
}

public sealed record MembershipStatus(
    MembershipPlan Plan,
    MembershipQuota Quota,
    MembershipEntitlement Entitlement,
    DateTimeOffset ServerTime)
{
    public bool IsValid => Plan.Code switch
    {
        MembershipPlanCode.Free => IsValidFree(),
        MembershipPlanCode.Lite => IsValidLite(),
        MembershipPlanCode.Pro => IsValidPro(),
        MembershipPlanCode.Seed => IsValidSeed(),
        _ => false
    };

    private bool IsValidFree() =>
        Quota.Mode == MembershipQuotaMode.Metered &&
        Quota.Used is int used &&
        Quota.Limit is int limit &&
        Quota.Remaining is int remaining &&
        Quota.PeriodStart is DateTimeOffset rawPeriodStart &&
        Quota.ResetAt is DateTimeOffset rawResetAt &&
        used >= 0 &&
        limit > 0 &&
        remaining == Math.Max(limit - used, 0) &&
        rawPeriodStart < rawResetAt &&
        rawPeriodStart <= ServerTime &&
        ServerTime < rawResetAt &&
        (Entitlement.ProExpiresAt is null || Entitlement.ProExpiresAt <= ServerTime) &&
        Entitlement.SeedGrantedAt is null &&
        Entitlement.HasNoLiteState;

    private bool IsValidLite()
    {
        // A current ProExpiresAt overlays Lite with paid entitlement priority, so (like Seed) it
        // invalidates the numeric row.
        if (!Quota.HasUnlimitedShape ||
            !Entitlement.HasLitePayload ||
            !Entitlement.HasValidLiteNumbers ||
            Entitlement.SeedGrantedAt is not null ||
            Entitlement.ProExpiresAt is { } proBeforeRead &&
                proBeforeRead > ServerTime ||
            Entitlement.LiteState != MembershipLiteState.Active ||
                Entitlement.LiteRemainingSeconds <= 0 ||
                Entitlement.LiteResumesAt is not null)
        {
            return false;
        }

        if (Entitlement.LiteExpiresAt is not { } liteExpiresAt)
        {
            return false;
        }

        return liteExpiresAt > ServerTime;
    }

    private bool IsValidPro()
    {
        if (!Quota.HasUnlimitedShape ||
            Entitlement.ProExpiresAt is not { } proExpiresAt ||
            proExpiresAt <= ServerTime ||
            !Entitlement.HasValidLiteNumbers)
        {
            return false;
        }

        if (Entitlement.HasNoLiteState)
        {
            return true;
        }

        if (!Entitlement.HasLitePayload ||
            Entitlement.LiteState != MembershipLiteState.Paused ||
            Entitlement.LiteRemainingSeconds <= 0 ||
            Entitlement.LiteExpiresAt is not null)
        {
            return false;
        }

        // A seed may have been paused before an overlaying Pro purchase.  Otherwise a paused
        // Lite must resume exactly when Pro expires.
        return Entitlement.SeedGrantedAt is not null
            ? Entitlement.LiteResumesAt is null
            : Entitlement.LiteResumesAt is { } resumesAt && resumesAt == proExpiresAt;
    }

    private bool IsValidSeed()
    {
        // Seed is an overlay; a current paid Pro has priority and invalidates a numeric Seed row.
        if (!Quota.HasUnlimitedShape ||
            Entitlement.SeedGrantedAt is null ||
            Entitlement.ProExpiresAt is { } rawProExpiresAt && rawProExpiresAt > ServerTime ||
            !Entitlement.HasValidLiteNumbers)
        {
            return false;
        }

        if (Entitlement.HasNoLiteState)
        {
            return true;
        }

        // Alongside a seed, only a paused Lite without resume or expiry dates is accepted.
        return Entitlement.HasLitePayload &&
            Entitlement.LiteState == MembershipLiteState.Paused &&
            Entitlement.LiteRemainingSeconds > 0 &&
            Entitlement.LiteExpiresAt is null &&
            Entitlement.LiteResumesAt is null;
    }
}
