/*
 * Value snapshot of a lookup's enrollment flags; skip, failure and failure kind default to unset.
 */
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Presentation;

public readonly record struct LookupEnrollmentPresentationState(
    Guid LookupId,
    bool IsPending,
    bool IsSaved,
    bool IsSkipped = false,
    bool HasFailed = false,
    EnrollmentFailureKind? FailureKind = null);
