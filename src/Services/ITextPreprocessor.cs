/*
 * Prepares raw text using settings, then splits prepared text into cleaned text and sentence
 * spans.
 */
using System.Collections.Generic;
using DorreTix.Models;

namespace DorreTix.Services
{
    public interface ITextPreprocessor
    {
        string Prepare(string raw, AppSettings settings);
        (string CleanedText, IReadOnlyList<SentenceSpan> Spans) Segment(string prepared);
    }
}
