/*
 * Operation codes, state and failure enums, and frame limits for version 2 of a framed
 * compatibility protocol, all carried in small integer types. Callers use CompatibilityProtocol to
 * size and check frames.
 */
namespace QuavoLio.Compatibility.Protocol;

public enum CompatibilityOperation : ushort
{
    GetStatus = 0x0001,
    StartCurrentSessionAgent = 0x0002,
    StopCurrentSessionAgent = 0x0003,
    GetRuntimeDescriptor = 0x0004,
    CommitRuntimeOwnership = 0x0005,
    ReportRuntimeHealth = 0x0006,
    CommitMediumOwnership = 0x0007,
    BeginSignedUpdate = 0x0008,
    AppendSignedUpdateBytes = 0x0009,
    CommitSignedUpdate = 0x000A,
    CancelSignedUpdate = 0x000B,
    /// <summary>
    /// Codes from 0x8001 up have the top bit set, which separates Status, Acknowledged,
    /// RuntimeDescriptor and Error from the request codes 0x0001 to 0x000B.
    /// </summary>
    Status = 0x8001,
    Acknowledged = 0x8002,
    RuntimeDescriptor = 0x8003,
    Error = 0x8FFF
}

public enum AdministratorCompatibilityState : byte
{
    On = 1,
    Off = 2,
    RepairRequired = 3,
    UnavailableForAccount = 4,
    NotInstalled = 5
}

public enum CompatibilityLifecycleTransition : byte
{
    AgentStarting = 1,
    AgentReady = 2,
    OwnershipCommitted = 3,
    AgentStopped = 4,
    AgentCrashed = 5,
    RestartSuppressed = 6,
    SessionSuspended = 7,
    SessionReconnected = 8
}

public enum CompatibilityFailureReason : byte
{
    None = 0,
    IncompleteReadiness = 1,
    RuntimeDisconnected = 2,
    HealthStale = 3,
    CrashSuppressed = 4,
    IdentityMismatch = 5,
    OwnershipUnavailable = 6
}

public enum CompatibilityErrorCode : byte
{
    InvalidRequest = 1,
    CrossSession = 2,
    UnavailableForAccount = 3,
    RepairRequired = 4
}

public static class CompatibilityProtocol
{
    public const ushort Version = 2;
    public const int HeaderSize = 20;
    public const int MaximumFrameSize = 64 * 1024;
    /// <summary>
    /// The 20-byte header counts toward the frame limit, so a payload may hold at most 65536 - 20 =
    /// 65516 bytes.
    /// </summary>
    public const int MaximumPayloadSize = MaximumFrameSize - HeaderSize;
    public const bool AdministratorLookupDataPlaneAvailable = true;
}

public enum CompatibilitySessionPhase
{
    Off = 0,
    Starting = 1,
    On = 2,
    Stopping = 3,
    RepairRequired = 4,
    Unavailable = 5
}
