/*
 * Selection type and streaming contract for select translation, taking the text and the languages
 * as separate strings.
 */
namespace QuavoLio.Core.SelectTranslate;

using System.Text.Json.Serialization;

/// <summary>
/// The non-generic converter and the member-name attributes serialize Sentence as the string
/// sentence.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SelectTranslationSelectionType
{
    [JsonStringEnumMemberName("word_phrase")]
    WordPhrase,

    [JsonStringEnumMemberName("sentence")]
    Sentence
}

public interface ISelectTranslateApiClient
{
    IAsyncEnumerable<SelectTranslationStreamEvent> StreamAsync(
        string selectedText,
        string targetLanguage,
        string secondaryTargetLanguage,
        string englishPronunciation,
        CancellationToken cancellationToken);
}
