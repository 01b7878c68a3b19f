/*
 * Holds the data contracts for a selection-translation stream: timeout settings, JSON-mapped
 * records for a language, word and sentence results, a completion that carries them, a failure,
 * and an abstract base for stream events. The JsonPropertyName attributes fix the camelCase names
 * that System.Text.Json reads and writes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace QuavoLio.Core.SelectTranslate;

/// <summary>
/// Four durations default to 12, 30, 30 and 10 seconds; they are init-only, so a caller overrides
/// them with an object initializer or a with-expression.
/// </summary>
public sealed record SelectTranslationTimeouts
{
    public TimeSpan Token { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan Response { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan FirstEvent { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StreamIdle { get; init; } = TimeSpan.FromSeconds(10);
}

public sealed record SelectTranslationLanguage(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name
);

public sealed record SelectTranslationWordResult(
    [property: JsonPropertyName("lookupText")] string LookupText,
    [property: JsonPropertyName("phonetic")] string? Phonetic,
    [property: JsonPropertyName("partOfSpeech")] string? PartOfSpeech,
    [property: JsonPropertyName("meaning")] string Meaning
);

public sealed record SelectTranslationSentenceResult(
    [property: JsonPropertyName("translation")] string Translation
);

/// <summary>
/// Word and Sentence are both nullable and nothing here says which one is set, so readers must
/// null-check each.
/// </summary>
public sealed record SelectTranslationCompletion(
    [property: JsonPropertyName("seq")] int Seq,
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("selectionType")] SelectTranslationSelectionType? SelectionType,
    [property: JsonPropertyName("language")] SelectTranslationLanguage? Language,
    [property: JsonPropertyName("word")] SelectTranslationWordResult? Word,
    [property: JsonPropertyName("sentence")] SelectTranslationSentenceResult? Sentence,
    [property: JsonPropertyName("translatorProvider")] string? TranslatorProvider,
    [property: JsonPropertyName("translatorModel")] string? TranslatorModel
);

public sealed record SelectTranslationStreamFailure(
    [property: JsonPropertyName("seq")] int Seq,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("retryable")] bool Retryable
);

/// <summary>
/// The explicit init property takes the positional parameter's value, so derived records set
/// Sequence through the base constructor, while each derived record supplies IsTerminal.
/// </summary>
public abstract record SelectTranslationStreamEvent(int Sequence)
{
    public int Sequence { get; init; } = Sequence;
    public abstract bool IsTerminal { get; }
}
