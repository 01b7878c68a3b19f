/*
 * Immutable per-session record linking a session id and user SID to its agent, runtime descriptor,
 * ready capabilities, ownership epoch and last health time.
 */
using QuavoLio.Compatibility.Platform;
using Protocol = QuavoLio.Compatibility.Protocol;

namespace QuavoLio.Compatibility.Service;

internal sealed record CompatibilitySessionRecord(
    int SessionId,
    string UserSid,
    CompatibilityAgentProcess? Agent,
    Protocol.RuntimeDescriptor? Descriptor,
    Protocol.RuntimeCapability ReadyCapabilities,
    long OwnershipEpoch,
    bool OwnershipCommitted,
    DateTimeOffset LastHealthUtc);
