/*
 * Turns raw text into a single displayable string: it removes NUL characters and trims, then tries
 * to repair text mis-decoded as Latin-1. It also removes control characters other than whitespace.
 * A repair is kept only when it scores fewer suspicious characters and still holds a letter or
 * digit.
 */
using System.Text;

namespace TalvaVik.Utils;

internal static class TextSanitizer
{
    public static string CleanDisplayText(string? value)
    {
        string cleaned = (value ?? string.Empty)
            .Replace("\0", string.Empty)
            .Trim()
            .Trim('\0')
            .Trim();

        // Null, empty or whitespace-only input yields an empty string before any repair is
        // attempted.
        if (string.IsNullOrWhiteSpace(cleaned))
            return string.Empty;

        cleaned = RepairMojibake(cleaned);
        cleaned = StripUnsupportedControls(cleaned);
        return cleaned.Trim();
    }

    private static string RepairMojibake(string text)
    {
        string current = text;

        // Up to two passes, so text that was mis-decoded twice can be recovered; each pass stops
        // when nothing changes or the result is not better.
        for (int pass = 0; pass < 2; pass++)
        {
            string candidate = TryDecodeUtf8FromLatin1(current);
            if (candidate == current)
                break;

            if (!LooksBetter(candidate, current))
                break;

            current = candidate;
        }

        return current;
    }

    private static string TryDecodeUtf8FromLatin1(string text)
    {
        try
        {
            // A character outside Latin-1 has no byte to re-read, so such text is left as it is.
            if (text.Any(c => c > '\u00FF'))
                return text;
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            // Re-reads each character as its single byte and decodes the bytes as UTF-8; for
            // example "Ã©" becomes "é".
            string decoded = Encoding.UTF8.GetString(bytes);
            return decoded.Replace("\0", string.Empty).Trim();
        }
        catch
        {
            return text;
        }
    }

    private static bool LooksBetter(string candidate, string original)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        int originalScore = SuspiciousScore(original);
        int candidateScore = SuspiciousScore(candidate);

        // The candidate must score strictly lower; for example "Ã©" scores 3 and "é" scores 0, so
        // the repair is kept.
        if (candidateScore >= originalScore)
            return false;

        return ContainsLetterOrDigit(candidate);
    }

    private static int SuspiciousScore(string value)
    {
        int score = 0;

        foreach (char c in value)
        {
            // Characters that typically appear in mis-decoded text, and the Unicode replacement
            // character, weigh 3 each; control characters that are not whitespace weigh 2.
            if (c == 'Ã' || c == 'Â' || c == 'â' || c == 'ð' || c == '\uFFFD')
                score += 3;

            if (char.IsControl(c) && !char.IsWhiteSpace(c))
                score += 2;
        }

        return score;
    }

    private static bool ContainsLetterOrDigit(string value)
    {
        foreach (char c in value)
            if (char.IsLetterOrDigit(c))
                return true;

        return false;
    }

    private static string StripUnsupportedControls(string value)
    {
        StringBuilder sb = new StringBuilder(value.Length);

        foreach (char c in value)
        {
            // Tabs and line breaks count as whitespace and are kept; every other control character
            // is removed.
            if (!char.IsControl(c) || char.IsWhiteSpace(c))
                sb.Append(c);
        }

        return sb.ToString();
    }
}
