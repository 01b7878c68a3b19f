/*
 * Keeps the state of a protected update transaction under one HKEY_LOCAL_MACHINE subkey, so a
 * staged update, its health acknowledgement and the committed result survive process restarts.
 * WritePending stages the transaction values and removes any earlier health pair. ReadPending or
 * ReadAnyPending recovers the staged transaction. WriteHealth and IsHealthy exchange a nonce and
 * version as proof that the new build ran. Commit or RecordRollback then ends the transaction and
 * clears every pending and health value, and the readers answer missing or malformed values with
 * null, false or a default rather than an exception.
 */
using Microsoft.Win32;

namespace QuavoLio.Compatibility.Platform;

/// <summary>
/// Describes one staged update. Validate requires all three Guids to be non-empty, Version to be
/// non-default and 1 &lt;= MinimumRuntimeRevision &lt;= MaximumRuntimeRevision before anything is
/// written.
/// </summary>
public sealed record ProtectedUpdateTransactionRecord(
    Guid TransactionId,
    Guid StagingId,
    Guid HealthNonce,
    QuavoLio.Compatibility.Protocol.MachineVersion Version,
    ushort MinimumRuntimeRevision,
    ushort MaximumRuntimeRevision);

/// <summary>
/// Each value is stored as a DWORD in LastRollbackReason, so the numbers must stay stable. Commit
/// writes None to mark success, and RecordRollback refuses None.
/// </summary>
public enum ProtectedUpdateRollbackReason
{
    None = 0,
    InvalidTransaction = 1,
    PayloadValidationFailed = 2,
    ServiceStopFailed = 3,
    DirectoryExchangeFailed = 4,
    HealthCheckFailed = 5,
    ServiceRestartFailed = 6
}

/// <summary>
/// Stored as its number in ActiveUpdaterSlot. ReadActiveUpdaterSlot treats any stored value other
/// than 2 as A.
/// </summary>
public enum ProtectedUpdaterSlot
{
    A = 1,
    B = 2
}

public sealed class ProtectedUpdateTransactionStore
{
    /// <summary>
    /// Every method opens or creates this subkey under HKEY_LOCAL_MACHINE; no other registry
    /// location is used.
    /// </summary>
    public const string RegistryPath =
        @"SOFTWARE\LansaNor\QuavoLio Compatibility";

    public void WritePending(ProtectedUpdateTransactionRecord record)
    {
        // Validation runs before the key is opened, so an invalid record writes nothing at all.
        Validate(record);
        using var key = Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException(
                "The protected update state could not be created.");
        key.SetValue(
            "PendingTransactionId",
            record.TransactionId.ToString("N"),
            RegistryValueKind.String);
        key.SetValue(
            "PendingStagingId",
            record.StagingId.ToString("N"),
            RegistryValueKind.String);
        key.SetValue(
            "PendingHealthNonce",
            record.HealthNonce.ToString("N"),
            RegistryValueKind.String);
        key.SetValue(
            "PendingVersion",
            record.Version.ToString(),
            RegistryValueKind.String);
        key.SetValue(
            "PendingMinimumRuntimeRevision",
            record.MinimumRuntimeRevision,
            RegistryValueKind.DWord);
        key.SetValue(
            "PendingMaximumRuntimeRevision",
            record.MaximumRuntimeRevision,
            RegistryValueKind.DWord);
        // Removing the old health pair makes IsHealthy false until WriteHealth runs again, so an
        // acknowledgement left from an earlier transaction cannot satisfy this one.
        key.DeleteValue("HealthNonce", throwOnMissingValue: false);
        key.DeleteValue("HealthVersion", throwOnMissingValue: false);
    }

    public ProtectedUpdateTransactionRecord? ReadPending(Guid expectedTransactionId)
    {
        // An empty id could never match, because TryReadGuid refuses Guid.Empty.
        if (expectedTransactionId == Guid.Empty)
            return null;
        using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
        // Every value is re-checked because the key may hold anything. The stored id must equal
        // the expected one, the Guids must be 32 lowercase hex digits, and the revisions must
        // satisfy 1 <= min <= max <= 65535; for example min 3 with max 2 returns null. A DWORD
        // reads back as int, hence the int patterns.
        if (key is null ||
            !TryReadGuid(key, "PendingTransactionId", out var transactionId) ||
            transactionId != expectedTransactionId ||
            !TryReadGuid(key, "PendingStagingId", out var stagingId) ||
            !TryReadGuid(key, "PendingHealthNonce", out var nonce) ||
            key.GetValue("PendingVersion") is not string versionText ||
            !QuavoLio.Compatibility.Protocol.MachineVersion.TryParse(
                versionText,
                out var version) ||
            key.GetValue("PendingMinimumRuntimeRevision") is not int minimumValue ||
            key.GetValue("PendingMaximumRuntimeRevision") is not int maximumValue ||
            minimumValue <= 0 ||
            minimumValue > ushort.MaxValue ||
            maximumValue < minimumValue ||
            maximumValue > ushort.MaxValue)
            return null;

        // The range checks above guarantee that both narrowing casts keep their values.
        return new ProtectedUpdateTransactionRecord(
            transactionId,
            stagingId,
            nonce,
            version,
            (ushort)minimumValue,
            (ushort)maximumValue);
    }

    /// <summary>
    /// Reads only the stored id and then hands it to ReadPending, so the whole record gets the same
    /// validation. A missing or malformed id gives null.
    /// </summary>
    public ProtectedUpdateTransactionRecord? ReadAnyPending()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
        return key is not null &&
               TryReadGuid(key, "PendingTransactionId", out var transactionId)
            ? ReadPending(transactionId)
            : null;
    }

    public void WriteHealth(
        Guid nonce,
        QuavoLio.Compatibility.Protocol.MachineVersion version)
    {
        // Comparing with default rejects a version that was never set.
        if (nonce == Guid.Empty || version == default)
            throw new ArgumentException(
                "The protected update health identity is invalid.");
        using var key = Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException(
                "The protected update health state could not be created.");
        // The "N" format written here is the only form IsHealthy parses back.
        key.SetValue("HealthNonce", nonce.ToString("N"), RegistryValueKind.String);
        key.SetValue("HealthVersion", version.ToString(), RegistryValueKind.String);
    }

    public bool IsHealthy(
        Guid nonce,
        QuavoLio.Compatibility.Protocol.MachineVersion version)
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
        // Both the nonce and the version must equal the caller's values. A missing key or value
        // yields false rather than an exception.
        return key?.GetValue("HealthNonce") is string nonceText &&
               Guid.TryParseExact(nonceText, "N", out var existingNonce) &&
               existingNonce == nonce &&
               key.GetValue("HealthVersion") is string versionText &&
               QuavoLio.Compatibility.Protocol.MachineVersion.TryParse(
                   versionText,
                   out var existingVersion) &&
               existingVersion == version;
    }

    public ProtectedUpdaterSlot ReadActiveUpdaterSlot()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
        // A missing key, a missing value, a non-DWORD value or any number other than 2 all resolve
        // to slot A.
        return key?.GetValue("ActiveUpdaterSlot") is int value && value == 2
            ? ProtectedUpdaterSlot.B
            : ProtectedUpdaterSlot.A;
    }

    public QuavoLio.Compatibility.Protocol.MachineVersion? ReadInstalledVersion()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, writable: false);
        if (key?.GetValue("ComponentVersion") is not string versionText)
            return null;
        if (QuavoLio.Compatibility.Protocol.MachineVersion.TryParse(
            versionText,
            out var version))
            return version;
        // When the text does not parse as stored, it is retried with a trailing ".0" component, so
        // a version written with one component fewer is still returned. Otherwise the result is
        // null.
        return QuavoLio.Compatibility.Protocol.MachineVersion.TryParse(
            versionText + ".0",
            out version)
            ? version
            : null;
    }

    /// <summary>
    /// Slot A maps to HostAPath; every other slot, which in practice means a stored 2, maps to
    /// HostBPath.
    /// </summary>
    public string ReadActiveHostPath() =>
        ReadActiveUpdaterSlot() == ProtectedUpdaterSlot.A
            ? CompatibilityPathPolicy.HostAPath
            : CompatibilityPathPolicy.HostBPath;

    public void Commit(
        ProtectedUpdateTransactionRecord record,
        ProtectedUpdaterSlot activeUpdaterSlot)
    {
        Validate(record);
        using var key = Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException(
                "The protected update state could not be committed.");
        key.SetValue(
            "ComponentVersion",
            record.Version.ToString(),
            RegistryValueKind.String);
        // ProtocolVersion records the highest runtime revision of the committed transaction, not
        // its minimum.
        key.SetValue(
            "ProtocolVersion",
            record.MaximumRuntimeRevision,
            RegistryValueKind.DWord);
        key.SetValue(
            "ActiveUpdaterSlot",
            (int)activeUpdaterSlot,
            RegistryValueKind.DWord);
        // Resetting the reason to None records that the latest transaction succeeded.
        key.SetValue(
            "LastRollbackReason",
            (int)ProtectedUpdateRollbackReason.None,
            RegistryValueKind.DWord);
        // Clearing happens after the committed values are written, so an exception partway through
        // leaves the pending transaction still readable.
        ClearPendingValues(key);
    }

    public void RecordRollback(ProtectedUpdateRollbackReason reason)
    {
        // Enum.IsDefined rejects numbers cast in from outside the declared members, and None is
        // rejected because it stands for success.
        if (!Enum.IsDefined(reason) || reason == ProtectedUpdateRollbackReason.None)
            throw new ArgumentOutOfRangeException(nameof(reason));
        using var key = Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException(
                "The protected rollback state could not be written.");
        key.SetValue("LastRollbackReason", (int)reason, RegistryValueKind.DWord);
        // Clearing the pending values means ReadAnyPending no longer finds the abandoned
        // transaction.
        ClearPendingValues(key);
    }

    /// <summary>
    /// Deletes the six pending values plus the health pair. Missing values are ignored, so calling
    /// it on an already-cleared key does nothing.
    /// </summary>
    private static void ClearPendingValues(RegistryKey key)
    {
        foreach (var value in new[]
                 {
                     "PendingTransactionId",
                     "PendingStagingId",
                     "PendingHealthNonce",
                     "PendingVersion",
                     "PendingMinimumRuntimeRevision",
                     "PendingMaximumRuntimeRevision",
                     "HealthNonce",
                     "HealthVersion"
                 })
            key.DeleteValue(value, throwOnMissingValue: false);
    }

    private static bool TryReadGuid(
        RegistryKey key,
        string name,
        out Guid identity)
    {
        identity = Guid.Empty;
        // Accepts only the 32-character lowercase form that ToString("N") writes. Uppercase
        // digits, braces or hyphens fail the character test before parsing, and Guid.Empty is
        // refused afterwards.
        return key.GetValue(name) is string text &&
               text.Length == 32 &&
               text.All(static character =>
                   character is >= '0' and <= '9' or >= 'a' and <= 'f') &&
               Guid.TryParseExact(text, "N", out identity) &&
               identity != Guid.Empty;
    }

    private static void Validate(ProtectedUpdateTransactionRecord record)
    {
        // Mirrors the checks in ReadPending, except the 65535 upper bound, which the ushort type
        // already enforces.
        if (record.TransactionId == Guid.Empty ||
            record.StagingId == Guid.Empty ||
            record.HealthNonce == Guid.Empty ||
            record.Version == default ||
            record.MinimumRuntimeRevision == 0 ||
            record.MaximumRuntimeRevision < record.MinimumRuntimeRevision)
            throw new ArgumentException(
                "The protected update transaction is invalid.",
                nameof(record));
    }
}
