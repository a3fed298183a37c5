using DorreTix.Models;
using DorreTix.Services;
using Xunit;

namespace DorreTix.Tests;

public class TextPreprocessorTests
{
    private readonly TextPreprocessor _pre = new();

    [Fact]
    public void Prepare_ShortensUrlsExpandsAbbreviationsAndSegmentsSentences()
    {
        var text = _pre.Prepare("See  https://www.example.com/a?b=1, said Dr. Smith.  It works!", new AppSettings());
        Assert.Equal("See example.com, said Doctor Smith. It works!", text);

        var (cleaned, spans) = _pre.Segment(text);
        Assert.Equal(text, cleaned);
        Assert.Equal(new[] { "See example.com, said Doctor Smith. ", "It works!" },
            spans.Select(s => cleaned.Substring(s.Start, s.Length)));
    }
}
