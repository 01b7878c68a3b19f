/*
 * Export formats and review feedback values; Csv and Remembered are 0, the defaults.
 */
namespace QuavoLio.Core.Learning;

public enum VocabularyExportFormat
{
    Csv,
    Anki,
    Bbdc
}

public enum ReviewFeedback
{
    Remembered,
    Forgotten
}
