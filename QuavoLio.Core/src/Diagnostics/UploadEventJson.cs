/*
 * Writes a single diagnostic event as a JSON object. The common "event" and "timestamp" properties
 * come first, then fields chosen by the event's runtime type, with every enum mapped to a fixed
 * camel-case string. Write is shared with UploadEnvelopeJson, which calls it once per event inside
 * an open array. Serialize wraps it to produce a standalone string. An unknown event type or an
 * enum value outside its mapping throws partway through the object.
 */
using System.Text;
using System.Text.Json;

namespace QuavoLio.Core.Diagnostics;

public static class UploadEventJson
{
    public static string Serialize(UploadDiagnosticEvent value)
    {
        ArgumentNullException.ThrowIfNull(value);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            Write(writer, value);
        }
        // Runs after the writer is disposed, so all output has been flushed. GetBuffer avoids a
        // copy, but the buffer can have unused capacity, so decoding is limited to Length bytes.
        // The checked cast throws OverflowException rather than wrapping if the output exceeded
        // int.MaxValue bytes.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length));
    }

    /// <summary>
    /// The caller must have the writer at a point where a value is allowed, such as top level or
    /// inside an array. For example, a LookupOutcomeUpload with Outcome NoWord and ErrorCategory
    /// None gives {"event":…,"timestamp":…,"outcome":"noWord","errorCategory":"none"}.
    /// </summary>
    internal static void Write(Utf8JsonWriter writer, UploadDiagnosticEvent value)
    {
        writer.WriteStartObject();
        writer.WriteString("event", value.EventName);
        writer.WriteString("timestamp", value.TimestampUtc);
        // Cases are tested in order against the runtime type and the first match wins. If one
        // event type derives from another, the more derived case must come first.
        switch (value)
        {
            case ClientStartedUpload started:
                // Each EnumText call binds by the property's static enum type, so the same helper
                // name yields different string sets per field.
                writer.WriteString("launchKind", EnumText(started.LaunchKind));
                writer.WriteString("mode", EnumText(started.Mode));
                writer.WriteString("safeModeReason", EnumText(started.SafeModeReason));
                writer.WriteNumber("startupMilliseconds", started.StartupMilliseconds);
                break;
            case LookupPerformanceUpload lookup:
                writer.WriteString("provider", EnumText(lookup.Provider));
                writer.WriteNumber("monitorCount", lookup.MonitorCount);
                writer.WriteNumber("dpiBucket", lookup.DpiBucket);
                writer.WriteNumber("captureMilliseconds", lookup.CaptureMilliseconds);
                writer.WriteNumber("firstTokenMilliseconds", lookup.FirstTokenMilliseconds);
                writer.WriteNumber("completionMilliseconds", lookup.CompletionMilliseconds);
                break;
            case LookupOutcomeUpload outcome:
                writer.WriteString("outcome", EnumText(outcome.Outcome));
                writer.WriteString("errorCategory", EnumText(outcome.ErrorCategory));
                break;
            case RecoveryOutcomeUpload recovery:
                writer.WriteString("subsystem", EnumText(recovery.Subsystem));
                writer.WriteString("reason", EnumText(recovery.Reason));
                writer.WriteNumber("attemptCount", recovery.AttemptCount);
                // The key "outcome" is shared by lookup, recovery and update events, but each uses
                // its own enum and vocabulary. For example, "failed" comes from both recovery and
                // update outcomes, while "noWord" appears only for lookups.
                writer.WriteString("outcome", EnumText(recovery.Outcome));
                writer.WriteNumber("durationMilliseconds", recovery.DurationMilliseconds);
                break;
            case CrashDetectedUpload crash:
                writer.WriteString("startupPhase", EnumText(crash.StartupPhase));
                writer.WriteString("mode", EnumText(crash.Mode));
                writer.WriteNumber("crashLoopCount", crash.CrashLoopCount);
                // Written as a JSON true/false literal, not as a string.
                writer.WriteBoolean("safeModeSelected", crash.SafeModeSelected);
                break;
            case UpdateOutcomeUpload update:
                writer.WriteString("operation", EnumText(update.Operation));
                writer.WriteString("outcome", EnumText(update.Outcome));
                writer.WriteString("errorCategory", EnumText(update.ErrorCategory));
                writer.WriteNumber("durationMilliseconds", update.DurationMilliseconds);
                break;
            default:
                // By this point the object start, "event" and "timestamp" are already written. A
                // caller sharing the writer is left with partial output when this throws.
                throw new NotSupportedException("Unsupported upload event type: " + value.GetType().Name + ".");
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Each EnumText overload maps members to wire strings written out explicitly rather than
    /// derived from the member names. Renaming a member does not change the JSON. A value with no
    /// case, including any integer cast to the enum, throws ArgumentOutOfRangeException.
    /// </summary>
    private static string EnumText(UploadLaunchKind value) => value switch
    {
        UploadLaunchKind.Interactive => "interactive",
        UploadLaunchKind.Background => "background",
        UploadLaunchKind.Startup => "startup",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    private static string EnumText(UploadClientMode value) => value switch
    {
        UploadClientMode.Normal => "normal",
        UploadClientMode.Safe => "safe",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    private static string EnumText(UploadSafeModeReason value) => value switch
    {
        UploadSafeModeReason.None => "none",
        UploadSafeModeReason.CrashLoop => "crashLoop",
        UploadSafeModeReason.UserSelected => "userSelected",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// Unknown is a valid member here and is written as "unknown", not rejected.
    /// </summary>
    private static string EnumText(CaptureProviderKind value) => value switch
    {
        CaptureProviderKind.Unknown => "unknown",
        CaptureProviderKind.Dxgi => "dxgi",
        CaptureProviderKind.Gdi => "gdi",
        CaptureProviderKind.Wgc => "wgc",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    private static string EnumText(UploadLookupOutcome value) => value switch
    {
        UploadLookupOutcome.Success => "success",
        UploadLookupOutcome.NoWord => "noWord",
        UploadLookupOutcome.Interrupted => "interrupted",
        UploadLookupOutcome.Error => "error",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// None is written as "none", so success events still carry an errorCategory property.
    /// </summary>
    private static string EnumText(UploadErrorCategory value) => value switch
    {
        UploadErrorCategory.None => "none",
        UploadErrorCategory.CaptureUnavailable => "captureUnavailable",
        UploadErrorCategory.DeviceLost => "deviceLost",
        UploadErrorCategory.Authentication => "authentication",
        UploadErrorCategory.Network => "network",
        UploadErrorCategory.RateLimited => "rateLimited",
        UploadErrorCategory.Timeout => "timeout",
        UploadErrorCategory.Protocol => "protocol",
        UploadErrorCategory.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    private static string EnumText(UploadRecoverySubsystem value) => value switch
    {
        UploadRecoverySubsystem.Settings => "settings",
        UploadRecoverySubsystem.Session => "session",
        UploadRecoverySubsystem.Network => "network",
        UploadRecoverySubsystem.InputHook => "inputHook",
        UploadRecoverySubsystem.Capture => "capture",
        UploadRecoverySubsystem.Lifecycle => "lifecycle",
        UploadRecoverySubsystem.Diagnostics => "diagnostics",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// For example, UploadRecoveryReason.RemoteReconnect is written as "remoteReconnect".
    /// </summary>
    private static string EnumText(UploadRecoveryReason value) => value switch
    {
        UploadRecoveryReason.Startup => "startup",
        UploadRecoveryReason.Resume => "resume",
        UploadRecoveryReason.Unlock => "unlock",
        UploadRecoveryReason.RemoteReconnect => "remoteReconnect",
        UploadRecoveryReason.DisplayChanged => "displayChanged",
        UploadRecoveryReason.DeviceChanged => "deviceChanged",
        UploadRecoveryReason.DeviceLost => "deviceLost",
        UploadRecoveryReason.NetworkChanged => "networkChanged",
        UploadRecoveryReason.HealthCheck => "healthCheck",
        UploadRecoveryReason.Manual => "manual",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    private static string EnumText(UploadRecoveryOutcome value) => value switch
    {
        UploadRecoveryOutcome.Succeeded => "succeeded",
        UploadRecoveryOutcome.Failed => "failed",
        UploadRecoveryOutcome.TimedOut => "timedOut",
        UploadRecoveryOutcome.Cancelled => "cancelled",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    private static string EnumText(UploadStartupPhase value) => value switch
    {
        UploadStartupPhase.Bootstrap => "bootstrap",
        UploadStartupPhase.Shell => "shell",
        UploadStartupPhase.Ready => "ready",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    private static string EnumText(UploadUpdateOperation value) => value switch
    {
        UploadUpdateOperation.Check => "check",
        UploadUpdateOperation.Download => "download",
        UploadUpdateOperation.Install => "install",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// Deferred appears only in update outcomes. Recovery outcomes use their own set, which
    /// includes "timedOut" and "cancelled".
    /// </summary>
    private static string EnumText(UploadUpdateOutcome value) => value switch
    {
        UploadUpdateOutcome.Succeeded => "succeeded",
        UploadUpdateOutcome.Deferred => "deferred",
        UploadUpdateOutcome.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
}
