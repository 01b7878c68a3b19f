/*
 * Turns a select-translation server-sent event stream into typed event records. The caller passes
 * each text line to SelectTranslationSSEParser.ConsumeLine, which buffers "event" and "data"
 * fields until a blank line dispatches the block, and calls Finish at end of stream to flush a
 * last block. Dispatch joins the data lines, parses them as JSON, requires the payload "type" to
 * equal the SSE event name, and builds one of five records derived from
 * SelectTranslationStreamEvent. Of these, only the completed and error records report IsTerminal
 * as true. Payloads that break the expected shape surface as SelectTranslationProtocolException.
 * The parser keeps per-stream state in mutable fields between calls.
 */
using System.Text;
using System.Text.Json;

namespace QuavoLio.Core.SelectTranslate;

/// <summary>
/// Non-terminal event that reports whether the selection was classified as a word or phrase or as a
/// sentence.
/// </summary>
public sealed record SelectTranslationClassifiedEvent
    : SelectTranslationStreamEvent
{
    public SelectTranslationClassifiedEvent(
        int Sequence,
        SelectTranslationSelectionType SelectionType
    ) : base(Sequence)
    {
        this.SelectionType = SelectionType;
    }

    public SelectTranslationSelectionType SelectionType { get; init; }

    public override bool IsTerminal => false;

    /// <summary>
    /// Yields text such as "SelectTranslationClassifiedEvent { …, SelectionType = Sentence }". The
    /// space before the brace is added only when PrintMembers reports that it wrote something, and
    /// this override always returns true.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SelectTranslationClassifiedEvent");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // A true result means the base record already wrote its members, so a comma separates them
        // from this record's members.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("SelectionType = ");
        builder.Append(SelectionType);
        return true;
    }
}

/// <summary>
/// Non-terminal event carrying the language name and code parsed from the payload.
/// </summary>
public sealed record SelectTranslationLanguageEvent : SelectTranslationStreamEvent
{
    public SelectTranslationLanguageEvent(
        int Sequence,
        SelectTranslationLanguage Language
    ) : base(Sequence)
    {
        this.Language = Language;
    }

    public SelectTranslationLanguage Language { get; init; }

    public override bool IsTerminal => false;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SelectTranslationLanguageEvent");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Language = ");
        builder.Append(Language);
        return true;
    }
}

/// <summary>
/// Non-terminal event carrying one text fragment for the named field.
/// </summary>
public sealed record SelectTranslationFieldDeltaEvent
    : SelectTranslationStreamEvent
{
    public SelectTranslationFieldDeltaEvent(
        int Sequence,
        string Field,
        string Delta
    ) : base(Sequence)
    {
        this.Field = Field;
        this.Delta = Delta;
    }

    public string Field { get; init; }
    public string Delta { get; init; }

    public override bool IsTerminal => false;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SelectTranslationFieldDeltaEvent");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Field = ");
        builder.Append(Field);
        builder.Append(", Delta = ");
        builder.Append(Delta);
        return true;
    }
}

/// <summary>
/// Takes its Sequence from Completion.Seq, so the event's sequence and the payload's sequence
/// cannot differ.
/// </summary>
public sealed record SelectTranslationCompletedEvent
    : SelectTranslationStreamEvent
{
    public SelectTranslationCompletedEvent(
        SelectTranslationCompletion Completion
    ) : base(Completion.Seq)
    {
        this.Completion = Completion;
    }

    public SelectTranslationCompletion Completion { get; init; }

    public override bool IsTerminal => true;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SelectTranslationCompletedEvent");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Completion = ");
        builder.Append(Completion);
        return true;
    }
}

/// <summary>
/// Terminal event whose Sequence comes from Failure.Seq, the same way the completed event takes its
/// sequence from its payload.
/// </summary>
public sealed record SelectTranslationErrorEvent
    : SelectTranslationStreamEvent
{
    public SelectTranslationErrorEvent(
        SelectTranslationStreamFailure Failure
    ) : base(Failure.Seq)
    {
        this.Failure = Failure;
    }

    public SelectTranslationStreamFailure Failure { get; init; }

    public override bool IsTerminal => true;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SelectTranslationErrorEvent");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Failure = ");
        builder.Append(Failure);
        return true;
    }
}

/// <summary>
/// Raised for any block whose name, JSON or field values break the contract that Dispatch and the
/// Parse methods check.
/// </summary>
public sealed class SelectTranslationProtocolException : Exception
{
    public SelectTranslationProtocolException(
        string message,
        Exception? innerException = null
    ) : base(message, innerException)
    {
    }
}

public sealed class SelectTranslationStreamInterruptedException : Exception
{
    public SelectTranslationStreamInterruptedException(
        string message = "The stream ended without a terminal event."
    ) : base(message)
    {
    }
}

public sealed class SelectTranslationSSEParser
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so the JSON key "seq" binds to a
    /// property named Seq.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The SSE default event name is "message". It is restored after every dispatch so one block's
    /// name never leaks into the next.
    /// </summary>
    private string eventName = "message";
    private readonly List<string> dataLines = [];

    public SelectTranslationStreamEvent? ConsumeLine(string line)
    {
        // Null is rejected, but an empty string is meaningful: it marks the end of an event block.
        ArgumentNullException.ThrowIfNull(line);

        if (string.IsNullOrEmpty(line))
        {
            return Dispatch();
        }

        // Lines starting with a colon are SSE comments, often keep-alives, and produce nothing.
        if (line.StartsWith(':'))
        {
            return null;
        }

        // The split is at the first colon only. For example, "data: {\"seq\":1}" gives field
        // "data" and value "{\"seq\":1}" once a single leading space is removed; any further
        // spaces stay.
        var colon = line.IndexOf(':');
        string field;
        string value;

        // A line with no colon is treated as a field name with an empty value, so the bare line
        // "data" appends an empty data line.
        if (colon < 0)
        {
            field = line;
            value = string.Empty;
        }
        else
        {
            field = line[..colon];
            value = line[(colon + 1)..];
            if (value.StartsWith(' '))
            {
                value = value[1..];
            }
        }

        // All other fields, such as "id" or "retry", are read and discarded.
        if (field == "event")
        {
            eventName = value;
        }
        else if (field == "data")
        {
            dataLines.Add(value);
        }

        return null;
    }

    /// <summary>
    /// Lets a final block that lacks a trailing blank line still be dispatched. It returns null
    /// when nothing is buffered.
    /// </summary>
    public SelectTranslationStreamEvent? Finish() => Dispatch();

    private SelectTranslationStreamEvent? Dispatch()
    {
        // A block with an "event" line but no data dispatches nothing, and the name is reset so it
        // does not apply to the next block.
        if (dataLines.Count == 0)
        {
            eventName = "message";
            return null;
        }

        var dispatchedName = eventName;
        // Multiple data lines are joined with newlines. For example, lines "{" and "}" become
        // "{\n}", which parses as one JSON object.
        var data = string.Join("\n", dataLines);
        eventName = "message";
        dataLines.Clear();

        // A payload that is only whitespace, or the "[DONE]" sentinel, ends the block quietly with
        // null instead of an error.
        if (string.IsNullOrWhiteSpace(data) || data.Trim() == "[DONE]")
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            var type = RequiredString(root, "type");

            // Ordinal and case-sensitive. A block with no "event" line keeps the name "message",
            // so its payload type must also be "message", which the switch below then rejects. Any
            // block without an event line therefore fails.
            if (!string.Equals(type, dispatchedName, StringComparison.Ordinal))
            {
                throw new SelectTranslationProtocolException(
                    "SSE event name and payload type must match."
                );
            }

            return type switch
            {
                "select_translation.classified" => ParseClassified(root),
                "select_translation.language" => ParseLanguage(root),
                "select_translation.field.delta" => ParseFieldDelta(root),
                "select_translation.completed" => ParseCompleted(root),
                "select_translation.error" => ParseError(root),
                _ => throw new SelectTranslationProtocolException(
                    $"Unknown event type: {type}"
                )
            };
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or
                KeyNotFoundException or FormatException or OverflowException
        )
        {
            // Wraps the library failures from parsing and reading fields: JsonException from bad
            // JSON or deserialization, KeyNotFoundException from a missing "seq", and
            // InvalidOperationException or FormatException from a non-numeric or out-of-range seq.
            // Protocol exceptions thrown inside the try are not in the filter and pass through
            // unwrapped.
            throw new SelectTranslationProtocolException(
                "Select event data did not match the expected contract.",
                exception
            );
        }
    }

    /// <summary>
    /// Throws if the property is missing or is any non-string kind, including JSON null. The
    /// null-forgiving operator holds because GetString returns non-null for a String element.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            throw new SelectTranslationProtocolException(
                $"Select event property '{name}' must be a string."
            );
        }

        return value.GetString()!;
    }

    /// <summary>
    /// Maps the wire values "word_phrase" and "sentence" to the enum. Any other string is a
    /// protocol error, and a missing or non-integer seq is wrapped by Dispatch.
    /// </summary>
    private static SelectTranslationClassifiedEvent ParseClassified(
        JsonElement root
    ) => new(
        Sequence: root.GetProperty("seq").GetInt32(),
        SelectionType: RequiredString(root, "selectionType") switch
        {
            "word_phrase" => SelectTranslationSelectionType.WordPhrase,
            "sentence" => SelectTranslationSelectionType.Sentence,
            var value => throw new SelectTranslationProtocolException(
                $"Unknown selectionType: {value}"
            )
        }
    );

    private static SelectTranslationLanguageEvent ParseLanguage(
        JsonElement root
    ) => new(
        Sequence: root.GetProperty("seq").GetInt32(),
        Language: new SelectTranslationLanguage(
            Name: RequiredString(root, "name"),
            Code: RequiredString(root, "code")
        )
    );

    private static SelectTranslationFieldDeltaEvent ParseFieldDelta(
        JsonElement root
    ) => new(
        Sequence: root.GetProperty("seq").GetInt32(),
        Field: RequiredString(root, "field"),
        Delta: RequiredString(root, "delta")
    );

    private static SelectTranslationCompletedEvent ParseCompleted(
        JsonElement root
    )
    {
        // The completion's selectionType is optional: it may be absent or JSON null. If present
        // otherwise, it must be the string "word_phrase" or "sentence". This is checked before the
        // record is deserialized.
        if (root.TryGetProperty("selectionType", out var selectionType) &&
            selectionType.ValueKind != JsonValueKind.Null &&
            (selectionType.ValueKind != JsonValueKind.String ||
                selectionType.GetString() is not "word_phrase" and not "sentence"))
        {
            throw new SelectTranslationProtocolException(
                "Select completion classification is invalid."
            );
        }

        // Root is known to be an object here, because reading "type" with TryGetProperty would
        // have thrown on any other kind.
        return new SelectTranslationCompletedEvent(
            JsonSerializer.Deserialize<SelectTranslationCompletion>(
                root,
                JsonOptions
            ) ?? throw new SelectTranslationProtocolException(
                "Failed to deserialize completion payload."
            )
        );
    }

    private static SelectTranslationErrorEvent ParseError(JsonElement root)
    {
        // The code and message values are discarded here. These calls only enforce that both are
        // strings before the deserializer reads them.
        RequiredString(root, "code");
        RequiredString(root, "message");
        // Only a JSON true or false literal is accepted; a string such as "true" or a number is
        // rejected.
        if (!root.TryGetProperty("retryable", out var retryable) ||
            retryable.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new SelectTranslationProtocolException(
                "Select error retryable must be a boolean."
            );
        }

        return new SelectTranslationErrorEvent(
            JsonSerializer.Deserialize<SelectTranslationStreamFailure>(
                root,
                JsonOptions
            ) ?? throw new SelectTranslationProtocolException(
                "Failed to deserialize error payload."
            )
        );
    }
}
