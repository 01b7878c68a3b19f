namespace QuavoLio.Core.Lookup;

public static class EnglishPronunciationPolicy {
  public const string AmericanAccent = "en-US";
  public const string BritishAccent = "en-GB";
  public const string AmericanVoice = "Danielle";
  public const string BritishVoice = "Amy";

  public static bool IsEnglish(string languageCode) {
    if (string.IsNullOrWhiteSpace(languageCode)) return false;
    var normalized = languageCode.Trim().ToLowerInvariant();
    return normalized is "en" or "en-us" or "en-gb" or "english" ||
           normalized.StartsWith("en-", StringComparison.Ordinal) ||
           normalized.StartsWith("en_", StringComparison.Ordinal);
  }

  public static string NormalizeAccent(string accent) =>
    string.Equals(accent?.Trim(), BritishAccent, StringComparison.OrdinalIgnoreCase)
      ? BritishAccent
      : AmericanAccent;

  public static string ResolvePronunciationLanguage(string languageCode, string accent) {
    if (IsEnglish(languageCode)) return NormalizeAccent(accent);
    return string.IsNullOrWhiteSpace(languageCode) ? AmericanAccent : languageCode.Trim();
  }

  public static string ResolveVoiceId(string accent) =>
    NormalizeAccent(accent) == BritishAccent ? BritishVoice : AmericanVoice;

  public static bool CanReuseNormalUrl(Uri url, string headword, string languageCode, string accent) {
    if (url is null || !url.IsAbsoluteUri) return false;
    if (!IsEnglish(languageCode)) return true;
    if (string.IsNullOrWhiteSpace(headword)) return false;

    var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (segments.Length < 3) return false;

    var expectedVoice = ResolveVoiceId(accent);
    var expectedFile = headword.Trim().ToLowerInvariant() + ".mp3";
    var actualFile = Uri.UnescapeDataString(segments[^1]);
    return string.Equals(segments[^3], "neural", StringComparison.OrdinalIgnoreCase) &&
           string.Equals(segments[^2], expectedVoice, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(actualFile, expectedFile, StringComparison.OrdinalIgnoreCase);
  }
}
