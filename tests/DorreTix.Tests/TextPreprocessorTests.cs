/*
 * Checks TextPreprocessor. Prepare shortens URLs to their host, expands abbreviations and
 * collapses whitespace, each step switched by an AppSettings flag. Segment returns the cleaned
 * text and sentence spans. Sentences turns the spans back into substrings, each keeping its
 * trailing space, so every expected array joins back into the cleaned text.
 */
using DorreTix.Models;
using DorreTix.Services;
using Xunit;

namespace DorreTix.Tests;

public class TextPreprocessorTests
{
    private readonly TextPreprocessor _pre = new();

    private string[] Sentences(string text)
    {
        var (cleaned, spans) = _pre.Segment(text);
        return spans.Select(s => cleaned.Substring(s.Start, s.Length)).ToArray();
    }

    [Fact]
    public void Prepare_ShortensUrlsExpandsAbbreviationsAndSegmentsSentences()
    {
        var text = _pre.Prepare("See  https://www.example.com/a?b=1, said Dr. Smith.  It works!", new AppSettings());
        Assert.Equal("See example.com, said Doctor Smith. It works!", text);
        Assert.Equal(new[] { "See example.com, said Doctor Smith. ", "It works!" }, Sentences(text));
    }

    [Fact]
    public void Prepare_KeepsEtcPeriodAtASentenceEndAndUrlPunctuation()
    {
        var settings = new AppSettings();
        // "etc." ending a sentence keeps one period as "et cetera."; before "and more" it loses
        // it, and the ")." after the URL survives shortening.
        Assert.Equal("Pears et cetera. Then (see example.com).", _pre.Prepare("Pears etc. Then (see https://example.com/a).", settings));
        Assert.Equal("Pears et cetera and more", _pre.Prepare("Pears etc. and more", settings));
        // With all three flags off, Prepare returns the input unchanged.
        settings.ShortenUrls = settings.ExpandAbbreviations = settings.NormalizeWhitespace = false;
        Assert.Equal("Dr.  https://example.com", _pre.Prepare("Dr.  https://example.com", settings));
    }

    [Fact]
    public void Segment_SplitsOnlyWhereASentenceStarts()
    {
        // The period in 3.14 is not a break, "?!" and "..." followed by a lowercase word stay in
        // one sentence, a closing quote stays with its sentence, and text without Latin letters
        // still splits on ". ".
        Assert.Equal(new[] { "Pi is 3.14 today. ", "Next one." }, Sentences("Pi is 3.14 today. Next one."));
        Assert.Equal(new[] { "Really?! ", "Yes... ok. ", "Fine" }, Sentences("Really?! Yes... ok. Fine"));
        Assert.Equal(new[] { "He said \"Stop.\" ", "Then left." }, Sentences("He said \"Stop.\" Then left."));
        Assert.Equal(new[] { "日本語. ", "中文." }, Sentences("日本語. 中文."));
        Assert.Empty(Sentences(""));
    }
}
