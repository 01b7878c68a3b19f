/*
 * Checks an ordered stream of translation events one at a time and throws
 * InputTranslationProtocolException at the first breach. Sequence numbers must rise by one from 1,
 * classification comes first, and language and field deltas must then arrive in the order that the
 * selection type allows. Deltas are joined per field and, on completion, compared with the final
 * result so that streamed and final text agree exactly. Callers pass each event to Consume and
 * then call Finish, which throws if no completion or error ended the stream.
 */
namespace QuavoLio.Core.InputTranslate;

/// <summary>Validates one ordered supported-language stream before returning assembled text.</summary>
public sealed class InputTranslationStreamValidator {
    /// <summary>
    /// Field names a delta may target; any other name is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedFields = new(StringComparer.Ordinal) {
        "word.lookupText", "word.phonetic", "word.partOfSpeech", "word.meaning", "sentence.translation"
    };
    private readonly Dictionary<string, string> accumulated = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at 0, so the first event must carry Sequence 1.
    /// </summary>
    private int lastSequence;
    private InputTranslationSelectionType? classification;
    private InputTranslationLanguage? language;

    public InputTranslationStreamEvent? TerminalEvent { get; private set; }

    public void Consume(InputTranslationStreamEvent item) {
        ArgumentNullException.ThrowIfNull(item);
        // Once a terminal event is stored, every later event fails here; a gap or repeat, such as
        // 3 after 1, also throws.
        Require(TerminalEvent is null && item.Sequence == lastSequence + 1, "Input stream sequence is invalid.");
        lastSequence = item.Sequence;
        switch (item) {
        case InputTranslationClassifiedEvent classified:
            Require(classification is null && lastSequence == 1 && Enum.IsDefined(classified.SelectionType), "Input classification must be first and occur once.");
            classification = classified.SelectionType;
            return;
        case InputTranslationLanguageEvent selectedLanguage:
            Require(classification is not null && language is null && selectedLanguage.Language is { Code: not null, Name: not null }, "Input language must follow classification once.");
            // For word phrases the language may only come after some non-blank lookupText has been
            // streamed.
            if (classification == InputTranslationSelectionType.WordPhrase)
                Require(!string.IsNullOrWhiteSpace(accumulated.GetValueOrDefault("word.lookupText")), "Word language must follow lookupText.");
            language = selectedLanguage.Language;
            return;
        case InputTranslationFieldDeltaEvent fieldDelta:
            Require(classification is not null && fieldDelta.Field is not null && AllowedFields.Contains(fieldDelta.Field) && fieldDelta.Delta is not null, "Input field is invalid.");
            if (classification == InputTranslationSelectionType.WordPhrase)
                Require(fieldDelta.Field == "word.lookupText" ? language is null : fieldDelta.Field.StartsWith("word.", StringComparison.Ordinal) && language is not null, "Input word fields are out of order.");
            else
                Require(fieldDelta.Field == "sentence.translation" && language is not null, "Input sentence fields are out of order.");
            // The first delta for a field finds null, and null plus a string is the delta itself,
            // so "he" then "llo" stores "hello".
            accumulated[fieldDelta.Field] = accumulated.GetValueOrDefault(fieldDelta.Field) + fieldDelta.Delta;
            return;
        case InputTranslationCompletedEvent completed:
            ValidateCompletion(completed.Completion);
            TerminalEvent = item;
            return;
        case InputTranslationErrorEvent error:
            // An error can end the stream at any point that passes the sequence check, even before
            // classification.
            Require(!string.IsNullOrWhiteSpace(error.Failure.Code) && error.Failure.Message is not null, "Input error is invalid.");
            TerminalEvent = item;
            return;
        default:
            throw new InputTranslationProtocolException("Input stream event is invalid.");
        }
    }

    public void Finish() {
        if (TerminalEvent is null) throw new InputTranslationStreamInterruptedException();
    }

    private void ValidateCompletion(InputTranslationCompletion completion) {
        Require(!string.IsNullOrWhiteSpace(completion.RequestId) && !string.IsNullOrWhiteSpace(completion.TranslatorProvider), "Input completion is missing its identity.");
        // A no_result completion must carry Seq 1 and find that nothing was classified, selected
        // or streamed.
        if (completion.Outcome == "no_result") {
            Require(completion.Seq == 1 && classification is null && language is null && accumulated.Count == 0 && completion.SelectionType is null && completion.Language is null && completion.Word is null && completion.Sentence is null, "Input no_result must be the only event.");
            return;
        }
        Require(completion.Outcome == "translated" && classification is not null && language is not null && completion.SelectionType == classification && completion.Language == language, "Input completion disagrees with classification or language.");
        Dictionary<string, string> expected;
        if (classification == InputTranslationSelectionType.WordPhrase) {
            Require(completion.Word is not null && completion.Sentence is null && !string.IsNullOrWhiteSpace(completion.Word.LookupText) && !string.IsNullOrWhiteSpace(completion.Word.Meaning), "Input word completion has an invalid result.");
            expected = new Dictionary<string, string>(StringComparer.Ordinal) { ["word.lookupText"] = completion.Word.LookupText, ["word.phonetic"] = completion.Word.Phonetic ?? string.Empty, ["word.partOfSpeech"] = completion.Word.PartOfSpeech ?? string.Empty, ["word.meaning"] = completion.Word.Meaning };
            // Empty optional values are dropped, so a phonetic or part of speech that is missing
            // from the result must never have been streamed.
            expected = expected.Where(pair => pair.Value.Length > 0).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }
        else {
            Require(completion.Word is null && completion.Sentence is not null && !string.IsNullOrWhiteSpace(completion.Sentence.Translation), "Input sentence completion has an invalid result.");
            expected = new Dictionary<string, string>(StringComparer.Ordinal) { ["sentence.translation"] = completion.Sentence.Translation };
        }
        // Equal counts plus a match for each streamed pair mean both key sets are the same and
        // each streamed text equals its final value.
        Require(accumulated.Count == expected.Count && accumulated.All(pair => expected.TryGetValue(pair.Key, out var value) && pair.Value == value), "Input completion disagrees with streamed text.");
    }

    private static void Require(bool condition, string message) {
        if (!condition) throw new InputTranslationProtocolException(message);
    }
}
