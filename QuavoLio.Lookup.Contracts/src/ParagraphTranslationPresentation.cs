/*
 * The translated text and language labels for a paragraph shown on the card.
 */
namespace QuavoLio.Lookup.Contracts;

public sealed record ParagraphTranslationPresentation(
    string Translation,
    string DetectedLanguageName,
    string TargetLanguageName);
