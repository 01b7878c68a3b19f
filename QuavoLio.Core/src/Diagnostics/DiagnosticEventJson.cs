/*
 * Converts local diagnostic events to compact single-line JSON and back. Serialize writes the six
 * shared fields through WriteCommon, then the fields of the concrete event type chosen by a type
 * switch, with every enum stored as its integer value. Parse reads the text with strict options
 * and takes the "event" name and the shared fields, rejecting any schema version but 1. It then
 * hands both to one parser per event name. Each parser first demands the exact property set
 * through RequireProperties and then reads typed values through the Get helpers, so every
 * rejection reaches the caller as an InvalidDataException.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace QuavoLio.Core.Diagnostics;

public static class DiagnosticEventJson
{
    /// <summary>
    /// Names WriteCommon puts on every event; RequireProperties adds them to each event's own
    /// names, so this list and WriteCommon must change together or every parse will fail the
    /// exact-set check.
    /// </summary>
    private static readonly string[] CommonProperties =
    [
        "timestampUtc",
        "severity",
        "event",
        "schemaVersion",
        "launchId",
        "sessionId"
    ];

    /// <summary>
    /// Produces one JSON object with the shared fields first, then the type's own fields; an event
    /// subtype without a case here throws NotSupportedException instead of producing partial JSON.
    /// </summary>
    public static string Serialize(LocalDiagnosticEvent value)
    {
        ArgumentNullException.ThrowIfNull(value);
        using MemoryStream buffer = new();
        // The writer sits in its own using block so that disposing it flushes its pending bytes
        // into buffer before buffer is read below; reading inside the block could return an empty
        // or truncated string.
        using (Utf8JsonWriter writer = new(buffer, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            WriteCommon(writer, value);
            // Enum fields are cast to int so they serialize as numbers, the form GetEnum reads
            // back; the property names here must match those the matching Parse method lists in
            // RequireProperties.
            switch (value)
            {
                case StartupDiagnostic startup:
                    writer.WriteNumber("stage", (int)startup.Stage);
                    writer.WriteNumber("mode", (int)startup.Mode);
                    writer.WriteNumber("startupMicroseconds", startup.StartupMicroseconds);
                    break;
                case LookupTimingDiagnostic lookup:
                    writer.WriteNumber("generation", lookup.Generation);
                    writer.WriteNumber("provider", (int)lookup.Provider);
                    writer.WriteNumber("dpiBucket", lookup.DpiBucket);
                    writer.WriteNumber("captureMicroseconds", lookup.CaptureMicroseconds);
                    writer.WriteNumber("firstTokenMicroseconds", lookup.FirstTokenMicroseconds);
                    writer.WriteNumber("completionMicroseconds", lookup.CompletionMicroseconds);
                    break;
                case LookupOutcomeDiagnostic outcome:
                    writer.WriteNumber("generation", outcome.Generation);
                    writer.WriteNumber("outcome", (int)outcome.Outcome);
                    writer.WriteNumber("errorCategory", (int)outcome.ErrorCategory);
                    writer.WriteNumber("durationMicroseconds", outcome.DurationMicroseconds);
                    break;
                case RecoveryDiagnostic recovery:
                    writer.WriteNumber("subsystem", (int)recovery.Subsystem);
                    writer.WriteNumber("reason", (int)recovery.Reason);
                    writer.WriteNumber("outcome", (int)recovery.Outcome);
                    writer.WriteNumber("attempt", recovery.Attempt);
                    writer.WriteNumber("durationMicroseconds", recovery.DurationMicroseconds);
                    break;
                case QueueDropDiagnostic drop:
                    writer.WriteNumber("priority", (int)drop.Priority);
                    writer.WriteNumber("droppedCount", drop.DroppedCount);
                    break;
                case ResourceSampleDiagnostic sample:
                    writer.WriteNumber("workingSetBytes", sample.WorkingSetBytes);
                    writer.WriteNumber("privateMemoryBytes", sample.PrivateMemoryBytes);
                    writer.WriteNumber("cpuBasisPoints", sample.CpuBasisPoints);
                    writer.WriteNumber("gdiHandleCount", sample.GdiHandleCount);
                    writer.WriteNumber("userHandleCount", sample.UserHandleCount);
                    writer.WriteNumber("processHandleCount", sample.ProcessHandleCount);
                    break;
                case ShutdownDiagnostic shutdown:
                    writer.WriteNumber("outcome", (int)shutdown.Outcome);
                    writer.WriteNumber("flushMicroseconds", shutdown.FlushMicroseconds);
                    break;
                case MilestoneDiagnostic milestone:
                    writer.WriteNumber("kind", (int)milestone.Kind);
                    writer.WriteNumber("generation", milestone.Generation);
                    writer.WriteNumber("qpcTimestamp", milestone.QpcTimestamp);
                    writer.WriteNumber("qpcFrequency", milestone.QpcFrequency);
                    writer.WriteNumber("durationMicroseconds", milestone.DurationMicroseconds);
                    writer.WriteNumber("subsystem", (int)milestone.Subsystem);
                    writer.WriteNumber("outcome", (int)milestone.Outcome);
                    break;
                case InputHealthDiagnostic health:
                    writer.WriteNumber("monitorGeneration", health.MonitorGeneration);
                    // The nested counters are flattened into top-level properties;
                    // ParseInputHealth rebuilds InputHealthCounters from them in this same order.
                    writer.WriteNumber("keyboardEvents", health.Counters.KeyboardEvents);
                    writer.WriteNumber("mouseEvents", health.Counters.MouseEvents);
                    writer.WriteNumber("recognizedTriggers", health.Counters.RecognizedTriggers);
                    writer.WriteNumber("rejectedShortcutEvents", health.Counters.RejectedShortcutEvents);
                    writer.WriteNumber("droppedTriggers", health.Counters.DroppedTriggers);
                    writer.WriteNumber("repairAttempts", health.Counters.RepairAttempts);
                    writer.WriteNumber("repairSuccesses", health.Counters.RepairSuccesses);
                    writer.WriteNumber("repairFailures", health.Counters.RepairFailures);
                    writer.WriteNumber("lastRepairError", health.Counters.LastRepairError);
                    writer.WriteNumber("managedTriggers", health.ManagedTriggers);
                    writer.WriteNumber("ownershipRejections", health.OwnershipRejections);
                    writer.WriteNumber("dispatcherRejections", health.DispatcherRejections);
                    break;
                case SelectCopyDiagnostic selectCopy:
                    writer.WriteNumber("stage", (int)selectCopy.Stage);
                    writer.WriteNumber("outcome", (int)selectCopy.Outcome);
                    writer.WriteNumber("readOutcome", (int)selectCopy.ReadOutcome);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported diagnostic event type: {value.GetType().Name}.");
            }

            writer.WriteEndObject();
        }

        // GetBuffer exposes the stream's whole backing array, which is usually longer than what
        // was written, so only the first Length bytes are decoded; the checked cast throws
        // OverflowException rather than wrapping if the output ever passed int.MaxValue bytes.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
    }

    /// <summary>
    /// Rebuilds the event subtype named by the "event" property; the input must be a single JSON
    /// object carrying exactly the shared fields plus that event's fields.
    /// </summary>
    public static LocalDiagnosticEvent Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        // Parsing is strict: trailing commas and comments are rejected, and nesting deeper than 8
        // levels fails, which is ample for the flat objects Serialize writes.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8
            });
            JsonElement root = document.RootElement;
            // A valid JSON array, string or number at the root is rejected here, before any
            // property lookup.
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("A diagnostic event must be a JSON object.");
            }

            // The event name and shared fields are read before dispatch, so a missing or ill-typed
            // shared field or a schema version other than 1 fails even for a known event name; an
            // unknown name falls to the last arm.
            string eventName = GetString(root, "event");
            CommonFields common = ReadCommon(root);
            return eventName switch
            {
                "startup" => ParseStartup(root, common),
                "lookup.timing" => ParseLookupTiming(root, common),
                "lookup.outcome" => ParseLookupOutcome(root, common),
                "recovery.outcome" => ParseRecovery(root, common),
                "queue.drop" => ParseQueueDrop(root, common),
                "resource.sample" => ParseResourceSample(root, common),
                "shutdown" => ParseShutdown(root, common),
                "milestone" => ParseMilestone(root, common),
                "select.copy" => ParseSelectCopy(root, common),
                "input.health" => ParseInputHealth(root, common),
                _ => throw new InvalidDataException("The diagnostic event type is not supported.")
            };
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
        {
            // Parser and conversion errors are rewrapped so callers see one exception type with
            // the cause kept as InnerException; InvalidDataException thrown by the helpers does
            // not match this filter and passes through unchanged.
            throw new InvalidDataException("The diagnostic event does not match the local schema.", exception);
        }
    }

    /// <summary>
    /// Each per-event parser checks the full property set before reading any value, so an extra or
    /// misspelled field is reported even when every required field is present.
    /// </summary>
    private static StartupDiagnostic ParseStartup(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "stage", "mode", "startupMicroseconds");
        return new StartupDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetEnum<StartupStage>(root, "stage"),
            GetEnum<StartupMode>(root, "mode"),
            GetInt64(root, "startupMicroseconds"));
    }

    private static LookupTimingDiagnostic ParseLookupTiming(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "generation", "provider", "dpiBucket", "captureMicroseconds", "firstTokenMicroseconds", "completionMicroseconds");
        return new LookupTimingDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetInt64(root, "generation"),
            GetEnum<CaptureProviderKind>(root, "provider"),
            GetInt32(root, "dpiBucket"),
            GetInt64(root, "captureMicroseconds"),
            GetInt64(root, "firstTokenMicroseconds"),
            GetInt64(root, "completionMicroseconds"));
    }

    private static LookupOutcomeDiagnostic ParseLookupOutcome(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "generation", "outcome", "errorCategory", "durationMicroseconds");
        return new LookupOutcomeDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetInt64(root, "generation"),
            GetEnum<DiagnosticOutcome>(root, "outcome"),
            GetEnum<DiagnosticErrorCategory>(root, "errorCategory"),
            GetInt64(root, "durationMicroseconds"));
    }

    /// <summary>
    /// "reason" is optional on input. When present, the event must have all five fields; when
    /// absent, exactly the other four. In the absent case Reason becomes
    /// default(DiagnosticRecoveryReason), the enum's zero value, which is not checked against its
    /// defined members. Serialize always writes reason.
    /// </summary>
    private static RecoveryDiagnostic ParseRecovery(JsonElement root, CommonFields common)
    {
        bool hasReason = root.TryGetProperty("reason", out _);
        RequireProperties(
            root,
            hasReason
                ? ["subsystem", "reason", "outcome", "attempt", "durationMicroseconds"]
                : ["subsystem", "outcome", "attempt", "durationMicroseconds"]);
        return new RecoveryDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetEnum<DiagnosticSubsystem>(root, "subsystem"),
            hasReason ? GetEnum<DiagnosticRecoveryReason>(root, "reason") : default,
            GetEnum<DiagnosticOutcome>(root, "outcome"),
            GetInt32(root, "attempt"),
            GetInt64(root, "durationMicroseconds"));
    }

    private static QueueDropDiagnostic ParseQueueDrop(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "priority", "droppedCount");
        return new QueueDropDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetEnum<DiagnosticQueuePriority>(root, "priority"),
            GetInt64(root, "droppedCount"));
    }

    private static ResourceSampleDiagnostic ParseResourceSample(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "workingSetBytes", "privateMemoryBytes", "cpuBasisPoints", "gdiHandleCount", "userHandleCount", "processHandleCount");
        return new ResourceSampleDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetInt64(root, "workingSetBytes"),
            GetInt64(root, "privateMemoryBytes"),
            GetInt32(root, "cpuBasisPoints"),
            GetInt32(root, "gdiHandleCount"),
            GetInt32(root, "userHandleCount"),
            GetInt32(root, "processHandleCount"));
    }

    private static ShutdownDiagnostic ParseShutdown(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "outcome", "flushMicroseconds");
        return new ShutdownDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetEnum<DiagnosticOutcome>(root, "outcome"),
            GetInt64(root, "flushMicroseconds"));
    }

    private static MilestoneDiagnostic ParseMilestone(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "kind", "generation", "qpcTimestamp", "qpcFrequency", "durationMicroseconds", "subsystem", "outcome");
        return new MilestoneDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetEnum<DiagnosticMilestoneKind>(root, "kind"),
            GetInt64(root, "generation"),
            GetInt64(root, "qpcTimestamp"),
            GetInt64(root, "qpcFrequency"),
            GetInt64(root, "durationMicroseconds"),
            GetEnum<DiagnosticMilestoneSubsystem>(root, "subsystem"),
            GetEnum<DiagnosticMilestoneOutcome>(root, "outcome"));
    }

    private static SelectCopyDiagnostic ParseSelectCopy(JsonElement root, CommonFields common)
    {
        RequireProperties(root, "stage", "outcome", "readOutcome");
        return new SelectCopyDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetEnum<SelectCopyDiagnosticStage>(root, "stage"),
            GetEnum<SelectCopyDiagnosticOutcome>(root, "outcome"),
            GetEnum<SelectCopyDiagnosticReadOutcome>(root, "readOutcome"));
    }

    /// <summary>
    /// Expects the thirteen properties Serialize flattens out of InputHealthDiagnostic, nine of
    /// which belong to InputHealthCounters.
    /// </summary>
    private static InputHealthDiagnostic ParseInputHealth(JsonElement root, CommonFields common)
    {
        RequireProperties(
            root,
            "monitorGeneration",
            "keyboardEvents",
            "mouseEvents",
            "recognizedTriggers",
            "rejectedShortcutEvents",
            "droppedTriggers",
            "repairAttempts",
            "repairSuccesses",
            "repairFailures",
            "lastRepairError",
            "managedTriggers",
            "ownershipRejections",
            "dispatcherRejections");
        // Argument order has to match the InputHealthCounters and InputHealthDiagnostic
        // constructors positionally, since every value here is a long and swapping two of them
        // would still compile.
        return new InputHealthDiagnostic(
            common.TimestampUtc,
            common.Severity,
            common.LaunchId,
            common.SessionId,
            GetInt64(root, "monitorGeneration"),
            new InputHealthCounters(
                GetInt64(root, "keyboardEvents"),
                GetInt64(root, "mouseEvents"),
                GetInt64(root, "recognizedTriggers"),
                GetInt64(root, "rejectedShortcutEvents"),
                GetInt64(root, "droppedTriggers"),
                GetInt64(root, "repairAttempts"),
                GetInt64(root, "repairSuccesses"),
                GetInt64(root, "repairFailures"),
                GetInt64(root, "lastRepairError")),
            GetInt64(root, "managedTriggers"),
            GetInt64(root, "ownershipRejections"),
            GetInt64(root, "dispatcherRejections"));
    }

    /// <summary>
    /// Carries the four shared values from ReadCommon to every per-event parser, which passes them
    /// first to its event's constructor.
    /// </summary>
    private readonly record struct CommonFields(
        DateTimeOffset TimestampUtc,
        DiagnosticSeverity Severity,
        Guid LaunchId,
        Guid SessionId);

    private static CommonFields ReadCommon(JsonElement root)
    {
        // Only version 1 is accepted, the value WriteCommon always writes; a missing or
        // non-integer schemaVersion fails inside GetInt32 before this comparison.
        if (GetInt32(root, "schemaVersion") != 1)
        {
            throw new InvalidDataException("The diagnostic event schema version is not supported.");
        }

        return new CommonFields(
            GetDateTimeOffset(root, "timestampUtc"),
            GetEnum<DiagnosticSeverity>(root, "severity"),
            GetGuid(root, "launchId"),
            GetGuid(root, "sessionId"));
    }

    /// <summary>
    /// Requires the object's property names to equal the shared names plus eventProperties exactly,
    /// compared ordinally and case-sensitively, in any order. For startup the expected set has 6 +
    /// 3 = 9 names, so an added tenth property fails the count test and a renamed one fails the
    /// lookup. A duplicated name raises the count too; if it stands in for a missing name instead,
    /// the counts match but the later GetProperty of the missing name throws.
    /// </summary>
    private static void RequireProperties(JsonElement root, params string[] eventProperties)
    {
        HashSet<string> expected = new(CommonProperties, StringComparer.Ordinal);
        expected.UnionWith(eventProperties);
        JsonProperty[] actual = root.EnumerateObject().ToArray();
        if (actual.Length != expected.Count || actual.Any(property => !expected.Contains(property.Name)))
        {
            throw new InvalidDataException("The diagnostic event fields do not match the local schema.");
        }
    }

    private static string GetString(JsonElement root, string name)
    {
        JsonElement value = GetProperty(root, name);
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("A diagnostic event field has the wrong type.");
        }

        // The kind check rules out JSON null, the only case in which GetString returns null.
        return value.GetString()!;
    }

    /// <summary>
    /// Accepts only a JSON number that is an integer within int range, so 1.5 or 3000000000 are
    /// rejected, as is a numeric string such as "7".
    /// </summary>
    private static int GetInt32(JsonElement root, string name)
    {
        JsonElement value = GetProperty(root, name);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result))
        {
            throw new InvalidDataException("A diagnostic event field has the wrong type.");
        }

        return result;
    }

    /// <summary>
    /// Same rule as GetInt32 with long range; fractional values and quoted numbers fail.
    /// </summary>
    private static long GetInt64(JsonElement root, string name)
    {
        JsonElement value = GetProperty(root, name);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long result))
        {
            throw new InvalidDataException("A diagnostic event field has the wrong type.");
        }

        return result;
    }

    /// <summary>
    /// Reads the value as an int and accepts it only if it equals a declared member of T, so an
    /// unknown integer fails here. The unboxing casts need T's underlying type to be int.
    /// </summary>
    private static T GetEnum<T>(JsonElement root, string name)
        where T : struct, Enum
    {
        int raw = GetInt32(root, name);
        if (!Enum.IsDefined((T)(object)raw))
        {
            throw new InvalidDataException("A diagnostic event enum value is not supported.");
        }

        return (T)(object)raw;
    }

    /// <summary>
    /// Takes a date string in the ISO 8601 form that Utf8JsonWriter produces for a DateTimeOffset;
    /// a numeric or unparseable timestamp is rejected.
    /// </summary>
    private static DateTimeOffset GetDateTimeOffset(JsonElement root, string name)
    {
        JsonElement value = GetProperty(root, name);
        if (value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out DateTimeOffset result))
        {
            throw new InvalidDataException("A diagnostic event timestamp is invalid.");
        }

        return result;
    }

    /// <summary>
    /// Identifiers must be JSON strings that parse as a Guid, matching how WriteCommon writes
    /// launchId and sessionId.
    /// </summary>
    private static Guid GetGuid(JsonElement root, string name)
    {
        JsonElement value = GetProperty(root, name);
        if (value.ValueKind != JsonValueKind.String || !value.TryGetGuid(out Guid result))
        {
            throw new InvalidDataException("A diagnostic event identifier is invalid.");
        }

        return result;
    }

    /// <summary>
    /// Lookup is by exact, case-sensitive name; a missing property raises InvalidDataException
    /// rather than KeyNotFoundException.
    /// </summary>
    private static JsonElement GetProperty(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value))
        {
            throw new InvalidDataException("A diagnostic event field is missing.");
        }

        return value;
    }

    /// <summary>
    /// Writes the shared fields in the order listed in CommonProperties, with schemaVersion fixed
    /// at 1 to match the check in ReadCommon.
    /// </summary>
    private static void WriteCommon(Utf8JsonWriter writer, LocalDiagnosticEvent value)
    {
        writer.WriteString("timestampUtc", value.TimestampUtc);
        writer.WriteNumber("severity", (int)value.Severity);
        writer.WriteString("event", value.EventName);
        writer.WriteNumber("schemaVersion", 1);
        writer.WriteString("launchId", value.LaunchId);
        writer.WriteString("sessionId", value.SessionId);
    }
}
