/*
 * Immutable records for saved vocabulary items, each with a read-only list of source-sentence
 * contexts, plus a paged item list and a language facet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavoLio.Core.Learning;

public sealed record VocabularyContext(
    int Id,
    string? SourceSentence,
    string? SentenceTranslation,
    DateTimeOffset CreatedAt);

public sealed record VocabularyItem(
    int Id,
    string Headword,
    string? LookupLang,
    string? PartOfSpeech,
    string? Meaning,
    string? Phonetic,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool Mastered,
    IReadOnlyList<VocabularyContext> Contexts)
{
    /// <summary>
    /// Converting an item to text yields only its headword.
    /// </summary>
    public override string ToString() => Headword;

    /// <summary>
    /// Trims each context's source sentence, drops null or blank results, and joins the rest with
    /// newlines: " Hi ", null and "Bye" give "Hi\nBye", and no contexts give an empty string.
    /// </summary>
    public string ContextSummary => string.Join(
        "\n",
        Contexts
            .Select(context => context.SourceSentence?.Trim())
            .Where(sentence => !string.IsNullOrWhiteSpace(sentence)));
}

public sealed record VocabularyPage(
    IReadOnlyList<VocabularyItem> Items,
    string? NextCursor = null);

public sealed record VocabularyLanguageFacet(string Code);
