/*
 * Chooses the pronunciation language and voice for a word, and decides whether an existing audio
 * URL can be reused. IsEnglish gates every English-specific rule. NormalizeAccent reduces any
 * accent to British or American. ResolveVoiceId maps that accent to a voice name.
 * CanReuseNormalUrl requires the last three path segments of an English URL to be "neural", the
 * voice, and the headword's file name.
 */
namespace QuavoLio.Core.Lookup;

public static class EnglishPronunciationPolicy
{
    public const string AmericanAccent = "en-US";
    public const string BritishAccent = "en-GB";
    public const string AmericanVoice = "Danielle";
    public const string BritishVoice = "Amy";

    public static bool IsEnglish(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return false;
        }

        var normalized = languageCode.Trim().ToLowerInvariant();
        // Trims and lowercases first, so " EN_au " becomes "en_au" and counts as English through
        // the "en_" prefix.
        return normalized is "en" or "en-us" or "en-gb" or "english"
            || normalized.StartsWith("en-", StringComparison.Ordinal)
            || normalized.StartsWith("en_", StringComparison.Ordinal);
    }

    public static string NormalizeAccent(string? accent)
    {
        // Only a trimmed, case-insensitive "en-GB" gives British; null, blank or other accents
        // such as "en-AU" fall back to American.
        return string.Equals(accent?.Trim(), BritishAccent, StringComparison.OrdinalIgnoreCase) ? BritishAccent : AmericanAccent;
    }

    public static string ResolvePronunciationLanguage(string? languageCode, string? accent)
    {
        if (IsEnglish(languageCode))
        {
            return NormalizeAccent(accent);
        }

        // A blank code is not English, so it lands here and defaults to American.
        return string.IsNullOrWhiteSpace(languageCode) ? AmericanAccent : languageCode.Trim();
    }

    public static string ResolveVoiceId(string? accent)
    {
        return NormalizeAccent(accent) == BritishAccent ? BritishVoice : AmericanVoice;
    }

    public static bool CanReuseNormalUrl(Uri? url, string? headword, string? languageCode, string? accent)
    {
        if (url is null || !url.IsAbsoluteUri)
        {
            return false;
        }

        // Non-English URLs are reused whenever they are absolute, with no path check.
        if (!IsEnglish(languageCode))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(headword))
        {
            return false;
        }

        // For example, "/neural/Amy/colour.mp3" with a British accent and headword "Colour" gives
        // the segments neural, Amy and colour.mp3, which all match.
        var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3)
        {
            return false;
        }

        var voice = ResolveVoiceId(accent);
        var fileName = headword.Trim().ToLowerInvariant() + ".mp3";
        // Unescaping lets "ice%20cream.mp3" match the headword "ice cream".
        var actualFileName = Uri.UnescapeDataString(segments[^1]);
        return string.Equals(segments[^3], "neural", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[^2], voice, StringComparison.OrdinalIgnoreCase)
            && string.Equals(actualFileName, fileName, StringComparison.OrdinalIgnoreCase);
    }
}
