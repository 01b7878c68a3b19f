/*
 * Turns one server-sent event into a typed Input translation stream event, or returns null for the
 * [DONE] terminator. Parse checks that the SSE name matches the JSON "type" field and reads "seq".
 * It then switches on the type to build a classified, language, field delta, completion or error
 * event. RequiredString enforces string-typed properties, and ParseCompletion deserializes the
 * whole completion object. Bad payloads surface to callers as InputTranslationProtocolException.
 */
using System.Text.Json;
using QuavoLio.Core.Lookup;

namespace QuavoLio.Core.InputTranslate;

public static class InputTranslationSseParser
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, which lets wire fields such
    /// as "requestId" bind during completion deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    public static InputTranslationStreamEvent? Parse(SseEvent item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // [DONE] carries nothing: it is a pure terminator.
        if (item.Data.Trim() == "[DONE]")
        {
            return null;
        }

        // Protocol exceptions thrown inside this block are not matched by the catch filter, so
        // they propagate unwrapped.
        try
        {
            using var document = JsonDocument.Parse(item.Data);
            var root = document.RootElement;

            // The SSE name and the payload discriminator must agree.
            var type = RequiredString(root, "type");
            if (item.Name != type)
            {
                throw new InputTranslationProtocolException(
                    "Input event name and payload type disagree.");
            }

            // A missing "seq" throws KeyNotFoundException, a non-number throws
            // InvalidOperationException, and a number outside Int32 such as 3000000000 throws
            // FormatException. The catch below wraps all three.
            var sequence = root.GetProperty("seq").GetInt32();

            return type switch
            {
                "input_translation.classified" => new InputTranslationClassifiedEvent(
                    sequence,
                    RequiredString(root, "selectionType") switch
                    {
                        "word_phrase" => InputTranslationSelectionType.WordPhrase,
                        "sentence" => InputTranslationSelectionType.Sentence,
                        _ => throw new InputTranslationProtocolException("Unknown Input classification."),
                    }),
                "input_translation.language" => new InputTranslationLanguageEvent(
                    sequence,
                    new InputTranslationLanguage(
                        RequiredString(root, "code"),
                        RequiredString(root, "name"))),
                "input_translation.field.delta" => new InputTranslationFieldDeltaEvent(
                    sequence,
                    RequiredString(root, "field"),
                    RequiredString(root, "delta")),
                "input_translation.completed" => ParseCompletion(root),
                "input_translation.error" => new InputTranslationErrorEvent(new InputTranslationStreamFailure(
                    sequence,
                    RequiredString(root, "code"),
                    RequiredString(root, "message"),
                    root.GetProperty("retryable").GetBoolean())),
                _ => throw new InputTranslationProtocolException(
                    "Unexpected event family in Input translation."),
            };
        }
        catch (Exception exception) when (
            exception is JsonException
            or InvalidOperationException
            or KeyNotFoundException
            or FormatException)
        {
            // Wraps JSON syntax and element-access failures so callers handle one exception type
            // for every malformed payload.
            throw new InputTranslationProtocolException(
                "Input translation event has an invalid payload.", exception);
        }
    }

    /// <summary>
    /// The three checks reject a missing or non-string field with a protocol exception before
    /// deserialization runs.
    /// </summary>
    private static InputTranslationCompletedEvent ParseCompletion(JsonElement root)
    {
        // Every wire field of the completion must be present.
        RequiredString(root, "requestId");
        RequiredString(root, "outcome");
        RequiredString(root, "translatorProvider");

        // The completed event takes its Sequence from the deserialized completion's Seq, not from
        // the value Parse read.
        return new InputTranslationCompletedEvent(
            JsonSerializer.Deserialize<InputTranslationCompletion>(root, JsonOptions)
            ?? throw new InputTranslationProtocolException("Input completion is missing."));
    }

    /// <summary>
    /// A missing property throws KeyNotFoundException, which Parse wraps. Once the kind is String,
    /// GetString returns non-null.
    /// </summary>
    private static string RequiredString(JsonElement root, string property)
    {
        var value = root.GetProperty(property);
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new InputTranslationProtocolException(
                $"Input event property '{property}' must be a string.");
        }

        return value.GetString()!;
    }
}
