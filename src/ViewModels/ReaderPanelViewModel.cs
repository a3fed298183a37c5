using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorreTix.ViewModels;

/// <summary>
/// View-model for the expandable reader panel: a scrollable TextBlock showing
/// the currently read text, with the active word highlighted.
///
/// Every WordSpoken event from the controller updates
/// <see cref="HighlightStart"/>/<see cref="HighlightLength"/>.
/// </summary>
public partial class ReaderPanelViewModel : ObservableObject
{
    private readonly ISpeechController _controller;
    private readonly ISettingsService _settings;

    /// <summary>Entire text being read; bound to the TextBlock Text property.</summary>
    [ObservableProperty]
    private string fullText = string.Empty;

    /// <summary>
    /// Character index where the active highlight starts.
    /// Driven by the controller's WordSpoken event; zero when the text is reset.
    /// </summary>
    [ObservableProperty]
    private int highlightStart;

    /// <summary>Character length of the current highlight.</summary>
    [ObservableProperty]
    private int highlightLength;

    /// <summary>Number of characters already spoken.</summary>
    [ObservableProperty]
    private int spokenUpTo;

    public ReaderPanelViewModel(ISpeechController controller, ISettingsService settings)
    {
        _controller = controller;
        _settings = settings;

        // Seed the view with any text already loaded by a previous playback.
        SyncFullTextFromController();

        // Text is synced before subscribing, so the panel shows earlier text even before any event
        // arrives.
        _controller.WordSpoken += OnWordSpoken;
        _controller.StateChanged += OnStateChanged;
    }

    private void OnWordSpoken(object? sender, WordSpokenEventArgs e)
    {
        // Text is synced first, because a word event may belong to new text; reading it after
        // would let the sync reset the highlight just set.
        SyncFullTextFromController();
        HighlightStart = e.CharacterPosition;
        HighlightLength = e.CharacterCount;
        // For example, a word at position 10 with 5 characters marks 15 characters as spoken.
        SpokenUpTo = e.CharacterPosition + e.CharacterCount;
    }

    private void OnStateChanged(object? sender, PlaybackState state)
    {
        // Only the start of speaking triggers a sync; pausing or stopping keeps the last text and
        // highlight on screen.
        if (state == PlaybackState.Speaking)
        {
            // Pick up new text when speaking starts.
            SyncFullTextFromController();
        }
    }

    private void SyncFullTextFromController()
    {
        // A null text is treated as empty, so the panel is cleared rather than left showing old
        // text.
        var current = _controller.CurrentText ?? string.Empty;
        // An ordinal comparison means unchanged text keeps the current highlight, while any change
        // resets it to zero.
        if (!string.Equals(current, FullText, StringComparison.Ordinal))
        {
            FullText = current;
            HighlightStart = 0;
            HighlightLength = 0;
            SpokenUpTo = 0;
        }
    }

    /// <summary>Unsubscribe from speech events.</summary>
    public void Cleanup()
    {
        _controller.WordSpoken -= OnWordSpoken;
        _controller.StateChanged -= OnStateChanged;
    }
}
