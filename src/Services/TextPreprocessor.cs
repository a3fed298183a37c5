/*
 * Prepare applies up to three optional passes chosen by settings, always in this order: URLs
 * shortened to their host, listed abbreviations spelled out, then whitespace runs collapsed to
 * single spaces and trimmed. Segment then splits the prepared text into sentence spans of start
 * and length, returning the text unchanged so that span offsets line up with what is spoken. A
 * split needs a run of '.', '!' or '?', optional closing quotes or brackets, whitespace, and a
 * character that can start a sentence. Everything after the last split becomes the final span.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DorreTix.Services;

/// <summary>Cleans text before it is sent to TTS or segmented for highlighting.</summary>
public sealed class TextPreprocessor : ITextPreprocessor
{
    /// <summary>
    /// Matched as exact, case-sensitive text at word boundaries. The flag keeps a period when the
    /// abbreviation ends a sentence: 'etc. The' becomes 'et cetera. The', while 'etc. and' becomes
    /// 'et cetera and'.
    /// </summary>
    private static readonly (string abbrev, string expansion, bool keepPeriodAtSentenceEnd)[] Abbreviations =
    {
        ("Dr.", "Doctor", false), ("Mr.", "Mister", false), ("Mrs.", "Missus", false),
        ("e.g.", "for example", false), ("i.e.", "that is", false), ("etc.", "et cetera", true),
        ("vs.", "versus", false), ("No.", "number", false), ("St.", "Street", false), ("Ave.", "Avenue", false),
    };

    /// <summary>
    /// Matches from the scheme up to the next whitespace, so any punctuation that follows the link
    /// is swallowed and has to be peeled off in ShortenUrls.
    /// </summary>
    private static readonly Regex UrlRegex = new(@"https?://[^\s]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    public string Prepare(string raw, Models.AppSettings settings)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        var text = raw;
        if (settings.ShortenUrls)
        {
            text = ShortenUrls(text);
        }

        if (settings.ExpandAbbreviations)
        {
            text = ExpandAbbreviations(text);
        }

        if (settings.NormalizeWhitespace)
        {
            text = WhitespaceRegex.Replace(text, " ").Trim();
        }

        return text;
    }

    private static string ShortenUrls(string text)
    {
        return UrlRegex.Replace(text, match =>
        {
            var url = match.Value;
            var trailing = string.Empty;
            // Closing punctuation is peeled off the match and added back after the host, so a link
            // that ends a sentence or a bracket keeps its '.' or ')'. A string that does not parse
            // as an absolute URI with a host becomes '(link)'.
            while (url.Length > 0 && IsTrailingUrlPunct(url[^1]))
            {
                trailing = url[^1] + trailing;
                url = url[..^1];
            }

            var domain = TryGetDomain(url);
            return (domain ?? "(link)") + trailing;
        });
    }

    private static bool IsTrailingUrlPunct(char c) => c is '.' or ',' or ';' or ':' or '!' or '?' or ')' or ']' or '}' or '"' or '\'';

    private static string? TryGetDomain(string url)
    {
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            {
                var host = uri.Host;
                if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                {
                    host = host[4..];
                }

                return host;
            }
        }
        catch
        {
            // fall through
        }

        return null;
    }

    private static string ExpandAbbreviations(string text)
    {
        foreach (var (abbrev, expansion, keepPeriod) in Abbreviations)
        {
            // Each entry makes a full pass over the output of the previous one.
            text = ReplaceAbbreviation(text, abbrev, expansion, keepPeriod);
        }

        return text;
    }

    private static string ReplaceAbbreviation(string text, string abbrev, string expansion, bool keepPeriodAtSentenceEnd)
    {
        var sb = new StringBuilder(text.Length + 16);
        var i = 0;
        while (i < text.Length)
        {
            // On a match the whole abbreviation is consumed and expanded; otherwise one character
            // is copied and the scan moves on by one.
            if (string.CompareOrdinal(text, i, abbrev, 0, abbrev.Length) == 0
                && IsBoundaryBefore(text, i)
                && IsBoundaryAfter(text, i + abbrev.Length))
            {
                sb.Append(expansion);
                if (keepPeriodAtSentenceEnd && FollowedBySentenceStart(text, i + abbrev.Length))
                {
                    sb.Append('.');
                }

                i += abbrev.Length;
            }
            else
            {
                sb.Append(text[i]);
                i++;
            }
        }

        return sb.ToString();
    }

    private static bool FollowedBySentenceStart(string text, int index)
    {
        // At least one whitespace character must follow the abbreviation directly, and then the
        // first non-space character is checked.
        if (index >= text.Length || !char.IsWhiteSpace(text[index]))
        {
            return false;
        }

        var j = index;
        while (j < text.Length && char.IsWhiteSpace(text[j]))
        {
            j++;
        }

        return j < text.Length && IsSentenceStart(text[j]);
    }

    private static bool IsBoundaryBefore(string text, int index)
    {
        if (index == 0)
        {
            return true;
        }

        var c = text[index - 1];
        // Only the start of the text, whitespace, a quote or an opening bracket count, so an
        // abbreviation that ends a longer word is left alone.
        return char.IsWhiteSpace(c) || c is '"' or '\'' or '(' or '[' or '{';
    }

    private static bool IsBoundaryAfter(string text, int index)
    {
        if (index >= text.Length)
        {
            return true;
        }

        // A following letter or digit blocks the match, while punctuation, whitespace or the end
        // of the text allows it.
        return !char.IsLetterOrDigit(text[index]);
    }

    public (string CleanedText, IReadOnlyList<SentenceSpan> Spans) Segment(string? prepared)
    {
        var text = prepared ?? string.Empty;
        var spans = new List<SentenceSpan>();
        if (text.Length == 0)
        {
            return (text, spans);
        }

        int sentenceStart = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('.' or '!' or '?'))
            {
                continue;
            }

            // Consume a whole terminator run ("?!", "...", "!?!") as one boundary.
            int runEnd = i;
            while (runEnd + 1 < text.Length && text[runEnd + 1] is '.' or '!' or '?')
            {
                runEnd++;
            }

            // A single '.' between digits, as in '3.14', is a decimal point and not a boundary.
            if (text[runEnd] == '.' && IsDecimalPoint(text, runEnd))
            {
                i = runEnd;
                continue;
            }

            int j = runEnd + 1;
            while (j < text.Length && IsClosingWrap(text[j]))
            {
                j++;
            }

            // The terminators plus closing wraps reach the end of the text, so the rest becomes
            // the last span and the scan stops.
            if (j >= text.Length)
            {
                AddSpan(spans, sentenceStart, text.Length);
                sentenceStart = text.Length;
                i = runEnd;
                break;
            }

            // A terminator with no whitespace after it, as in 'a.b', is no boundary.
            if (!char.IsWhiteSpace(text[j]))
            {
                i = runEnd;
                continue;
            }

            while (j < text.Length && char.IsWhiteSpace(text[j]))
            {
                j++;
            }

            // A lowercase word after the gap, as in 'e.g. this', keeps the sentence going.
            // Example: in 'Hi there. Next one' the '.' at index 8 leads to 'N' at index 10, giving
            // spans (0,10) and (10,8), so the space stays with the earlier span.
            if (j < text.Length && IsSentenceStart(text[j]))
            {
                AddSpan(spans, sentenceStart, j);
                sentenceStart = j;
            }

            // The outer loop resumes after the whole terminator run.
            i = runEnd;
        }

        if (sentenceStart < text.Length)
        {
            AddSpan(spans, sentenceStart, text.Length);
        }

        return (text, spans);
    }

    private static void AddSpan(List<SentenceSpan> spans, int start, int endExclusive)
    {
        // Zero-length spans are dropped, which covers the final call when a break at the end has
        // already consumed all of the text.
        var length = endExclusive - start;
        if (length <= 0)
        {
            return;
        }

        spans.Add(new SentenceSpan(start, length));
    }

    private static bool IsDecimalPoint(string text, int dotIndex)
    {
        var before = dotIndex > 0 && char.IsDigit(text[dotIndex - 1]);
        var after = dotIndex + 1 < text.Length && char.IsDigit(text[dotIndex + 1]);
        return before && after;
    }

    private static bool IsClosingWrap(char c)
    {
        // Curly closing quotes are included, so a sentence that ends inside typographic quotes
        // still splits after them.
        return c is '"' or '\'' or ')' or ']' or '}' or '”' or '’';
    }

    private static bool IsSentenceStart(char c)
    {
        // Capitals, digits and opening quotes or brackets, including the inverted Spanish marks,
        // all count as a sentence start.
        if (char.IsUpper(c))
        {
            return true;
        }

        if (char.IsDigit(c))
        {
            return true;
        }

        if (c is '"' or '\'' or '(' or '[' or '‘' or '“' or '¿' or '¡')
        {
            return true;
        }

        // Caseless scripts (CJK, kana, Arabic, Hebrew, Thai, ...) have no upper/lower distinction,
        // so treat any other letter as a strong sentence start too. Otherwise every break inside an
        // unspaced logographic run is rejected and the whole passage collapses into one long highlight.
        if (char.IsLetter(c) && !char.IsLower(c)
            && CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.OtherLetter)
        {
            return true;
        }

        return false;
    }
}
