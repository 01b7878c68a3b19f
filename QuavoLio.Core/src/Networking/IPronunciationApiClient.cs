/*
 * Pronunciation fetch contract; language and speed are plain strings, so no type checks their
 * values.
 */
using QuavoLio.Core.Lookup;

namespace QuavoLio.Core.Networking;

public interface IPronunciationApiClient
{
    Task<PronunciationResponse> GetPronunciationAsync(
        string lookupText,
        string pronunciationLanguage,
        string pronunciationSpeed,
        CancellationToken cancellationToken);
}
