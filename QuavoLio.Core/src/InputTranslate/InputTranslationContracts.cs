/*
 * Declares the input-translation request, its default timeouts, the input length limit, and the
 * JSON result shapes, whose wire names are fixed by JsonPropertyName so that renaming a property
 * does not change the format.
 */
using System.Text.Json.Serialization;

namespace QuavoLio.Core.InputTranslate;

public sealed record InputTranslationRequest(
    string InputText,
    string TargetLang,
    string? SecondaryTargetLang,
    string EnglishPronunciation);

public sealed record InputTranslationTimeouts
{
    /// <summary>
    /// Defaults are 12 s for Token, 30 s for Response and FirstEvent, and 10 s for StreamIdle;
    /// because the properties are init-only, a with expression can override a single value.
    /// </summary>
    public TimeSpan Token { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan Response { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan FirstEvent { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StreamIdle { get; init; } = TimeSpan.FromSeconds(10);
}

public static class InputTranslationLimits
{
    public const int MaximumCharacters = 5_000;

    /// <summary>
    /// Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane counts
    /// as two; exactly 5,000 units passes and 5,001 fails.
    /// </summary>
    public static bool IsWithinLimits(string inputText) => inputText.Length <= MaximumCharacters;
}

public sealed record InputTranslationLanguage(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name);

public sealed record InputTranslationWordResult(
    [property: JsonPropertyName("lookupText")] string LookupText,
    [property: JsonPropertyName("phonetic")] string? Phonetic,
    [property: JsonPropertyName("partOfSpeech")] string? PartOfSpeech,
    [property: JsonPropertyName("meaning")] string Meaning);

public sealed record InputTranslationSentenceResult(
    [property: JsonPropertyName("translation")] string Translation);

/// <summary>
/// SelectionType, Language, Word and Sentence are all nullable, so one completion can carry a word
/// result, a sentence result, both or neither.
/// </summary>
public sealed record InputTranslationCompletion(
    [property: JsonPropertyName("seq")] int Seq,
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("selectionType")] InputTranslationSelectionType? SelectionType,
    [property: JsonPropertyName("language")] InputTranslationLanguage? Language,
    [property: JsonPropertyName("word")] InputTranslationWordResult? Word,
    [property: JsonPropertyName("sentence")] InputTranslationSentenceResult? Sentence,
    [property: JsonPropertyName("translatorProvider")] string? TranslatorProvider,
    [property: JsonPropertyName("translatorModel")] string? TranslatorModel);
