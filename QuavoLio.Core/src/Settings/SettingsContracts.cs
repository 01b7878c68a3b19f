/*
 * Theme and settings-recovery enums, plus store contracts; the recoverable store adds a load that
 * reports recovery and a deletion of stored artifacts.
 */
using QuavoLio.Core.Lookup;

namespace QuavoLio.Core.Settings;

public enum AppThemePreference
{
    System,
    Light,
    Dark
}

public enum SettingsRecoveryKind
{
    Normal,
    FirstRunDefaults,
    RestoredBackup,
    DefaultsAfterCorruption
}

public interface ISettingsStore
{
    /// <summary>
    /// Await each returned ValueTask only once.
    /// </summary>
    ValueTask<AppSettings> LoadAsync(CancellationToken cancellationToken);
    ValueTask SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}

public interface IRecoverableSettingsStore : ISettingsStore
{
    ValueTask<SettingsLoadResult> LoadWithRecoveryAsync(
        CancellationToken cancellationToken);
    ValueTask DeleteArtifactsAsync(CancellationToken cancellationToken);
}
