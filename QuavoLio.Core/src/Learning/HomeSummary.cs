/*
 * Immutable snapshot of vocabulary counts, next review time and capture time.
 */
using System;

namespace QuavoLio.Core.Learning;

public sealed record HomeSummary(
    int LookupCount,
    int SavedCount,
    int MasteredCount,
    int DueReviewCount,
    DateTimeOffset? NextReviewDueAt,
    DateTimeOffset SnapshotAt);
