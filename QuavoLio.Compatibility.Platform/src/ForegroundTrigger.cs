/*
 * Value records describe a trigger by pointer position, monitor, DPI, and a QPC tick with its
 * frequency; the snapshot swaps the foreground process id for a session and a disposition.
 */
namespace QuavoLio.Compatibility.Platform;

public readonly record struct ForegroundTriggerObservation(
    uint ForegroundProcessId,
    int PointerX,
    int PointerY,
    long MonitorHandle,
    uint Dpi,
    long TriggerQpc,
    long QpcFrequency);

public readonly record struct PhysicalTriggerSnapshot(
    int SessionId,
    ForegroundDisposition Disposition,
    int PointerX,
    int PointerY,
    long MonitorHandle,
    uint Dpi,
    long TriggerQpc,
    long QpcFrequency);
