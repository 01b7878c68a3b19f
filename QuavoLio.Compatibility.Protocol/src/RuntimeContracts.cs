/*
 * Declares the value types passed over the runtime protocol: a frame with operation, sequence,
 * session, flags, generation and raw payload bytes; readiness and descriptor records carrying
 * revision and capabilities; shortcut bindings; and an ownership-prepare message built from them.
 * A static list of file names sits alongside.
 */
namespace QuavoLio.Compatibility.Protocol;

public readonly record struct RuntimeFrame( RuntimeOperation Operation, uint Sequence, int SessionId, RuntimeFlags Flags, Guid Generation, byte[] Payload );
public readonly record struct RuntimeReadiness( ushort RuntimeRevision, RuntimeCapability Capabilities, RuntimeReadinessFlags Flags );
public sealed record RuntimeDescriptor( ushort RuntimeRevision, RuntimeCapability Capabilities, int AgentProcessId, int SessionId, Guid EndpointNonce );
public readonly record struct RuntimeShortcutBinding( RuntimeShortcutKind Kind, uint ScanCode, uint Modifiers );
public readonly record struct RuntimeOwnershipPrepare( long Epoch, RuntimeShortcutKind Kind, uint ScanCode, uint Modifiers, RuntimeShortcutBinding? RegionShortcut = null, long ShortcutTarget = 0 ) {
    /// <summary>
    /// Each access builds a new binding from the three flat fields, so it always matches them.
    /// </summary>
    public RuntimeShortcutBinding Shortcut => new( Kind, ScanCode, Modifiers );
    /// <summary>
    /// Falls back to the main shortcut when no region shortcut is given; a prepare with scan code
    /// 0x2C, modifiers 2 and no region yields region binding (Kind, 0x2C, 2).
    /// </summary>
    public RuntimeShortcutBinding EffectiveRegionShortcut => RegionShortcut ?? Shortcut;
}

public static class ProtectedPayloadAllowlist {
    /// <summary>
    /// Entries are bare file names without directory parts, and the getter-only IReadOnlyList
    /// offers callers no way to add or remove names.
    /// </summary>
    public static IReadOnlyList<string> FileNames { get; } = [
        "QuavoLio.Compatibility.Agent.deps.json","QuavoLio.Compatibility.Agent.dll","QuavoLio.Compatibility.Agent.runtimeconfig.json",
        "QuavoLio.Compatibility.Host.Managed.deps.json","QuavoLio.Compatibility.Host.Managed.dll","QuavoLio.Compatibility.Host.Managed.runtimeconfig.json","QuavoLio.Compatibility.Host.exe",
        "QuavoLio.Compatibility.Installer.deps.json","QuavoLio.Compatibility.Installer.dll","QuavoLio.Compatibility.Installer.runtimeconfig.json","QuavoLio.Compatibility.Platform.dll","QuavoLio.Compatibility.Protocol.dll","QuavoLio.Compatibility.Service.deps.json","QuavoLio.Compatibility.Service.dll","QuavoLio.Compatibility.Service.runtimeconfig.json",
        "QuavoLio.Lookup.Contracts.dll","QuavoLio.Native.dll","QuavoLio.Native.winmd","Microsoft.Windows.SDK.NET.dll","System.Diagnostics.EventLog.Messages.dll","System.Diagnostics.EventLog.dll","System.Security.Cryptography.Pkcs.dll","System.ServiceProcess.ServiceController.dll","WinRT.Runtime.dll","shared-runtime.manifest.json" ];
}
