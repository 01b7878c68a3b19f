/*
 * Builds field values by appending streamed text deltas under each field name. Snapshot hands out
 * a copy, so callers never see later appends. HasVisibleContent reports whether any displayable
 * field has non-blank text, counting sentence fields only when translateSentences is true.
 */
namespace QuavoLio.Core.Lookup;

public sealed class FieldDeltaAccumulator
{
    private readonly Dictionary<string, string> fields = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> Snapshot => new Dictionary<string, string>(fields, StringComparer.Ordinal);

    public bool HasVisibleContent(bool translateSentences)
        => fields.Any(pair => !string.IsNullOrWhiteSpace(pair.Value) && pair.Key switch
        {
            "entry.headword" or "entry.phonetic" or "headword" or "phonetic"
                or "entry.partOfSpeech" or "partOfSpeech" or "entry.meaning" or "meaning" => true,
            "entry.sentence" or "sourceSentence" or "entry.sentenceTranslation" or "sentenceTranslation" => translateSentences,
            _ => false,
        });

    public void Apply(LookupFieldDelta delta)
    {
        // A missing field leaves current null, which concatenates as empty, so the first delta
        // starts the value.
        fields.TryGetValue(delta.Field, out var current);
        fields[delta.Field] = current + delta.Delta;
    }
}
