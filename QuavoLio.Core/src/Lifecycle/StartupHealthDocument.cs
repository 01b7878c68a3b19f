/*
 * Defines records for per-launch startup attempts and a one-shot lease, plus a versioned document
 * that holds the attempt list and at most one lease.
 */
namespace QuavoLio.Core.Lifecycle;

public sealed record StartupAttempt(
    int SchemaVersion,
    Guid LaunchId,
    string ClientVersion,
    DateTimeOffset StartUtc,
    long StartMonotonicTimestamp,
    StartupMode Mode,
    StartupLaunchReason LaunchReason,
    DateTimeOffset? ReadyUtc,
    long? ReadyMonotonicTimestamp,
    DateTimeOffset? HealthyUtc,
    DateTimeOffset? CleanExitUtc,
    StartupCrashClassification? CrashClassification);

public sealed record StartupOneShotLease(
    int SchemaVersion,
    Guid LeaseId,
    string ClientVersion,
    DateTimeOffset CreatedUtc,
    Guid SourceSafeLaunchId);

public sealed record StartupHealthDocument
{
    public int SchemaVersion { get; init; } = 1;

    public string Namespace { get; init; } = "client-startup-health-v1";

    public List<StartupAttempt> Attempts { get; init; } = [];

    public StartupOneShotLease? OneShotLease { get; init; }
}
