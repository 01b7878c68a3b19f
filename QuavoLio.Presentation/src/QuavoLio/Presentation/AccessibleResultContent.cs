using System.Collections.Generic;
using System.Linq;

namespace QuavoLio.Presentation;

/// <summary>
/// 无障碍结果卡的数据只来自现有结果契约，
/// 不增加新的 lookup 能力语义。
/// </summary>
public sealed record AccessibleResultContent(
    string Word,
    string Phonetic,
    string PartOfSpeech,
    string DetectedLanguage,
    string Meaning,
    string SourceSentence,
    string SentenceTranslation)
{
    /// <summary>
    /// Narrator/辅助阅读按此顺序读取；词性与语言合为一行，空行省略。
    /// </summary>
    public IReadOnlyList<string> OrderedLines =>
        new[]
        {
            Word,
            Phonetic,
            string.Join(
                " · ",
                new[] { PartOfSpeech, DetectedLanguage }
                    .Where(value => !string.IsNullOrWhiteSpace(value))),
            Meaning,
            SourceSentence,
            SentenceTranslation
        }
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .ToArray();

    /// <summary>
    /// 复制按字段顺序输出非空行。
    /// </summary>
    public IReadOnlyList<string> CopyLines =>
        new[]
        {
            Word,
            Phonetic,
            PartOfSpeech,
            DetectedLanguage,
            Meaning,
            SourceSentence,
            SentenceTranslation
        }
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .ToArray();
}
