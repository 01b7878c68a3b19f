/*
 * Immutable records hold review items, export files, enrollment and feedback results, and
 * paragraph translations. An extension class maps each export format to a query value, a file
 * extension, and a default file name built from that extension.
 */
namespace QuavoLio.Core.Learning;

public sealed record ReviewAnswer(
    string? Headword,
    string? Meaning,
    string? SourceSentence,
    string? SentenceTranslation);

public sealed record ReviewItem(
    int PracticeTaskId,
    int VocabularyItemId,
    int Revision,
    string? PracticeType,
    string? LookupLang,
    string? Phonetic,
    ReviewPrompt Prompt,
    ReviewAnswer Answer);

public static class VocabularyExportFormatExtensions
{
    public static string ToQueryValue(this VocabularyExportFormat format)
    {
        // Unrecognized enum values fall back to "csv", so every format value yields a query value.
        return format switch
        {
            VocabularyExportFormat.Csv => "csv",
            VocabularyExportFormat.Anki => "anki",
            VocabularyExportFormat.Bbdc => "bbdc",
            _ => "csv"
        };
    }

    public static string FileExtension(this VocabularyExportFormat format)
    {
        // The extension can differ from the query value: Anki gives "apkg" and Bbdc gives "txt",
        // while unknown values fall back to "csv".
        return format switch
        {
            VocabularyExportFormat.Csv => "csv",
            VocabularyExportFormat.Anki => "apkg",
            VocabularyExportFormat.Bbdc => "txt",
            _ => "csv"
        };
    }

    public static string DefaultFileName(this VocabularyExportFormat format)
    {
        // The name takes its suffix from FileExtension, so Anki gives "quavolio-vocabulary.apkg"
        // and an unknown value gives "quavolio-vocabulary.csv".
        return $"quavolio-vocabulary.{format.FileExtension()}";
    }
}

public sealed record VocabularyExportFile(
    byte[] Data,
    VocabularyExportFormat Format,
    int ExportedCount,
    int SkippedCount,
    string? SuggestedFileName);

public sealed record EnrollmentResult(string? Status, HomeSummary AccountSummary);

public sealed record ReviewFeedbackResult(string? Status, int Revision, HomeSummary AccountSummary);

public sealed record ParagraphTranslationResult(
    string? RequestId,
    string? DetectedLanguageCode,
    string? DetectedLanguageName,
    string? Translation,
    string? TranslatorProvider,
    string? TranslatorModel);
