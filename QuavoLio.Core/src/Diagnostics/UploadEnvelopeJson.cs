/*
 * Turns an upload envelope into one UTF-8 JSON object holding its header fields and an "events"
 * array. Each event object is written by UploadEventJson.Write on the same writer, so the envelope
 * and its events share a single stream.
 */
using System.Text;
using System.Text.Json;

namespace QuavoLio.Core.Diagnostics;

public static class UploadEnvelopeJson
{
    /// <summary>
    /// Produces the same bytes as SerializeToUtf8Bytes and decodes them into a string, at the cost
    /// of one extra copy.
    /// </summary>
    public static string Serialize(UploadEnvelope value)
        => Encoding.UTF8.GetString(SerializeToUtf8Bytes(value));

    public static byte[] SerializeToUtf8Bytes(UploadEnvelope value)
    {
        ArgumentNullException.ThrowIfNull(value);
        using var stream = new MemoryStream();
        // Closing this block disposes the writer, which flushes its buffered output. Only after
        // that does stream.ToArray see the complete JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", value.SchemaVersion);
            writer.WriteString("installationId", value.InstallationId);
            writer.WriteString("clientVersion", value.ClientVersion);
            writer.WriteString("windowsBuild", value.WindowsBuild);
            writer.WriteStartArray("events");
            // An empty Events collection still yields "events":[].
            foreach (var diagnosticEvent in value.Events)
            {
                UploadEventJson.Write(writer, diagnosticEvent);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
}
