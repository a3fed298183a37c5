using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DorreTix.ViewModels;

namespace DorreTix.UI;

/// <summary>
/// The floating Reader panel. It renders the text it was handed as a single
/// <see cref="TextBlock"/> composed of runs: spoken, current word and not yet read. The runs
/// are rebuilt in one go whenever the view model's text, highlight or spoken position changes,
/// so the display always matches the audio.
/// </summary>
public partial class ReaderPanel : Window
{
    /// <summary>
    /// Held for the window's lifetime so the handler can be detached and Cleanup called when the
    /// window closes.
    /// </summary>
    private readonly ReaderPanelViewModel _vm;

    // The currently highlighted word — kept so the panel can scroll it into view after each
    // rebuild of the runs.
    private Run? _currentWordRun;

    public ReaderPanel(ReaderPanelViewModel vm)
    {
        _vm = vm;
        InitializeComponent();

        Title = "DorreTix - Reader";
        DataContext = _vm;

        // Subscribed before Loaded, so a rebuild can run before layout; ScrollCurrentWordIntoView
        // defers its work for that reason.
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        // The first render waits for Loaded, so the named TextBlock and ScrollViewer exist and
        // have a layout to scroll against.
        Loaded += (_, _) => RebuildRuns();
        Closed += OnClosed;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ReaderPanelViewModel.FullText):
            case nameof(ReaderPanelViewModel.HighlightStart):
            case nameof(ReaderPanelViewModel.HighlightLength):
            case nameof(ReaderPanelViewModel.SpokenUpTo):
                RebuildRuns();
                break;
        }
    }

    /// <summary>
    /// Re-renders the runs from scratch: spoken text (greyed) + current word (highlighted) +
    /// upcoming text (normal). Runs are plain strings plus colours, so the only thing that
    /// drives this is the four view-model properties — the display can never drift relative to
    /// the audio no matter what order changes arrive in.
    /// </summary>
    private void RebuildRuns()
    {
        string full = _vm.FullText ?? string.Empty;
        int len = full.Length;

        // Both bounds come from the text length, so a stale index from a previous, longer text
        // cannot make Slice or Substring throw. Example: text of 10 chars, start 14 and length 5
        // become start 10 and length 0.
        int highlightStart = Clamp(_vm.HighlightStart, 0, len);
        int highlightLength = Clamp(_vm.HighlightLength, 0, len - highlightStart);
        int highlightEnd = highlightStart + highlightLength;

        // SpokenUpTo is clamped on its own; it may trail or lead the highlight, and the next lines
        // reconcile the two.
        int spokenEnd = Clamp(_vm.SpokenUpTo, 0, len);

        // The spoken part is normally the prefix up to the highlight's start, but if the
        // highlight ever overshoots the spoken cursor, clamp the spoken prefix down so nothing
        // is drawn twice.
        int spokenPrefixEnd = Math.Min(highlightStart, spokenEnd);
        if (spokenPrefixEnd > highlightStart) spokenPrefixEnd = highlightStart; // keep spoken strictly behind the highlight
        if (spokenPrefixEnd < 0) spokenPrefixEnd = 0;

        var inlines = ReaderText.Inlines;
        // Clearing first and resetting the word run keeps a run from a previous text from being
        // scrolled to.
        inlines.Clear();
        _currentWordRun = null;

        if (spokenPrefixEnd > 0)
        {
            inlines.Add(new Run(Slice(full, 0, spokenPrefixEnd))
            {
                Foreground = ResolveBrush("Brush.Spoken", Brushes.Gray),
            });
        }

        // Text between a spoken position that lags the highlight and the highlight itself is not
        // read yet.
        if (spokenPrefixEnd < highlightStart)
        {
            inlines.Add(new Run(Slice(full, spokenPrefixEnd, highlightStart - spokenPrefixEnd))
            {
                Foreground = ResolveBrush("Brush.Text", Brushes.Black),
            });
        }

        if (highlightLength > 0)
        {
            _currentWordRun = new Run(Slice(full, highlightStart, highlightLength))
            {
                Background = ResolveBrush("Brush.Highlight", Brushes.Yellow),
                Foreground = ResolveBrush("Brush.HighlightText", Brushes.Black),
                FontWeight = FontWeights.SemiBold,
            };
            inlines.Add(_currentWordRun);
        }

        // highlightEnd is never above len, so this run is skipped exactly when the highlight
        // reaches the end of the text.
        if (highlightEnd < len)
        {
            inlines.Add(new Run(Slice(full, highlightEnd, len - highlightEnd))
            {
                Foreground = ResolveBrush("Brush.Text", Brushes.Black),
            });
        }

        // Keep the highlighted word roughly centred in the scroll viewport.
        ScrollCurrentWordIntoView();
    }

    /// <summary>
    /// Scrolls <see cref="Scroller"/> so the highlighted word is at the middle of the viewport.
    /// Runs belong to the ReaderText TextBlock, so the word's geometry is asked off the
    /// TextBlock via its shared <see cref="TextPointer"/> machinery, then translated into the
    /// scroll viewer's own coordinate space.
    /// </summary>
    private void ScrollCurrentWordIntoView()
    {
        if (_currentWordRun is null) return;

        // Deferred to Loaded priority so the new runs are measured before their geometry is read;
        // the run is checked again because a later rebuild may have replaced or cleared it.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (_currentWordRun is null) return;
            try
            {
                Rect wordRect = _currentWordRun.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                if (wordRect.IsEmpty) return;

                Point topLeft = ReaderText.TransformToAncestor(Scroller).Transform(wordRect.TopLeft);
                double currentVOffset = Scroller.VerticalOffset;
                // Moves the word's top to mid-viewport. Example: offset 300, word 500 px below the
                // viewport top, viewport 400 high gives 300 + 500 − 200 = 600.
                double target = currentVOffset + topLeft.Y - (Scroller.ViewportHeight / 2.0);
                // Negative targets, for words near the top, are floored at 0.
                Scroller.ScrollToVerticalOffset(Math.Max(0, target));
            }
            catch
            {
                // GetCharacterRect can throw during/around layout passes; the next rebuild will
                // try again, so silently skipping this one just means the word stays where it
                // was for a frame or two.
            }
        });
    }

    private Brush ResolveBrush(string key, Brush fallback) =>
        TryFindResource(key) as Brush ?? fallback;

    private static int Clamp(int value, int min, int max)
    {
        // An inverted range collapses to min, so a negative remaining length clamps to 0.
        if (max < min) max = min;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    private static string Slice(string text, int start, int len)
    {
        if (start < 0) start = 0;
        if (start > text.Length) start = text.Length;
        if (len < 0) len = 0;
        if (start + len > text.Length) len = text.Length - start;
        return text.Substring(start, len);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        // Unsubscribing comes first so Cleanup's own property changes do not trigger a rebuild on
        // a closed window.
        _vm.Cleanup();
    }
}
