/*
 * Selection type and an async streaming client contract for input translation.
 */
using System.Text.Json.Serialization;

namespace QuavoLio.Core.InputTranslate;

/// <summary>
/// The generic converter and the member-name attributes make WordPhrase serialize as the string
/// word_phrase, not as the number 0.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<InputTranslationSelectionType>))]
public enum InputTranslationSelectionType
{
    [JsonStringEnumMemberName("word_phrase")]
    WordPhrase,

    [JsonStringEnumMemberName("sentence")]
    Sentence
}

public interface IInputTranslateApiClient
{
    IAsyncEnumerable<InputTranslationStreamEvent> StreamAsync(
        InputTranslationRequest request,
        CancellationToken cancellationToken);
}
