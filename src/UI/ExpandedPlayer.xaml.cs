/*
 * Shows the view model's text in a reader area and keeps this window from ever taking focus, while
 * remembering where the user left it. Changes to the text, highlight or spoken position rebuild
 * the reader's inlines: spoken text in gray, the current word as a pill or highlighted run, and
 * the rest in the normal brush. The scroll that centres the current word is then queued for after
 * layout. Each window move restarts a debounce timer that writes the position to settings. On
 * Loaded the saved position is restored with saving suppressed, and Closed flushes any pending
 * save before releasing the view model.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DorreTix.Services;
using DorreTix.ViewModels;
using DorreTix.Capture;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace DorreTix.UI;

/// <summary>
/// Player overlay with a scrolling reader area where the current word is highlighted as a rounded "pill".
/// The window is WS_EX_TOOLWINDOW + WS_EX_NOACTIVATE so it never steals focus from the target app being read.
/// </summary>
public partial class ExpandedPlayer : Window
{
    private readonly ExpandedPlayerViewModel _vm;
    private readonly ISettingsService _settings;
    /// <summary>
    /// True only while RestorePosition assigns Left/Top, so that programmatic move does not
    /// schedule a save.
    /// </summary>
    private bool _suppressSave;
    private readonly DispatcherTimer _saveTimer;

    /// <summary>
    /// After a rebuild with a non-empty highlight, exactly one of these two is set: the pill
    /// element for short words, the run for long ones. Both are null otherwise, and
    /// ScrollCurrentWordIntoView reads whichever is set.
    /// </summary>
    private UIElement? _currentWordElement;
    private Run? _currentWordRun;

    public ExpandedPlayer(ExpandedPlayerViewModel vm, ISettingsService settings)
    {
        _vm = vm;
        _settings = settings;

        InitializeComponent();
        DataContext = _vm;
        Title = "DorreTix - Player";

        // Each LocationChanged restarts this timer, so a drag writes settings once, about 400 ms
        // after the last move.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += OnSaveTimerTick;

        _vm.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        LocationChanged += OnLocationChanged;
        Closed += OnClosed;

        // ShowActivated + WS_EX_NOACTIVATE in SourceInitialized keep the target app focused / selection intact.
        ShowActivated = false;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        // Index -20 is GWL_EXSTYLE; the existing extended style bits are kept and the two flags
        // are ORed in.
        var exStyle = Win32.GetWindowLong(hwnd, -20);
        Win32.SetWindowLong(hwnd, -20, exStyle | 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/);
        // The hook adds the WM_MOUSEACTIVATE handling, because the style flag alone still lets a
        // click activate the window.
        HwndSource.FromHwnd(hwnd)?.AddHook(NoActivateHook);
    }

    // WM_MOUSEACTIVATE -> MA_NOACTIVATE so a WS_EX_NOACTIVATE toolwindow really never becomes foreground on click.
    private static IntPtr NoActivateHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0021) // WM_MOUSEACTIVATE
        {
            handled = true;
            return new IntPtr(3); // MA_NOACTIVATE
        }
        // Every other message leaves handled false, so WPF processes it normally.
        return IntPtr.Zero;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs on Loaded rather than in the constructor so ActualWidth/ActualHeight are known for
        // centring and clamping.
        RestorePosition();
        RebuildRuns();
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // A running timer means a move happened that has not yet been saved, so it is written
        // immediately instead of being lost.
        if (_saveTimer.IsEnabled)
        {
            _saveTimer.Stop();
            SavePositionNow();
        }

        // Unsubscribing stops a closed window from rebuilding its inlines on later view model
        // changes.
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm.Cleanup();
    }

    private void OnDragHandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove requires the left button to be down, which the check above guarantees.
            DragMove();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Only these four properties affect the reader content; every other property change is
            // ignored.
            case nameof(ExpandedPlayerViewModel.FullText):
            case nameof(ExpandedPlayerViewModel.HighlightStart):
            case nameof(ExpandedPlayerViewModel.HighlightLength):
            case nameof(ExpandedPlayerViewModel.SpokenUpTo):
                RebuildRuns();
                break;
        }
    }

    /// <summary>
    /// Rebuild the reader's inline text: spoken part, current word as a rounded accent pill,
    /// rest in the normal text brush.
    /// </summary>
    private void RebuildRuns()
    {
        if (ReaderText is null)
        {
            return;
        }

        var text = _vm.FullText ?? string.Empty;
        var len = text.Length;
        // All indices are clamped to the text. For "hello world" (11 chars), start 6, length 10
        // and SpokenUpTo 20 give hs=6, hl=5, hEnd=11, spokenEnd=min(6,11)=6. The result is gray
        // "hello ", a pill "world" and no trailing run.
        var hs = Clamp(_vm.HighlightStart, 0, len);
        var hl = Clamp(_vm.HighlightLength, 0, len - hs);
        var hEnd = hs + hl;
        var spoken = Clamp(_vm.SpokenUpTo, 0, len);
        // Capping at hs keeps the gray spoken part from overlapping the highlighted word.
        var spokenEnd = Math.Min(hs, spoken);
        if (spokenEnd < 0)
        {
            spokenEnd = 0;
        }

        var inlines = ReaderText.Inlines;
        // The cached references are reset along with the inlines, so a scroll never targets an
        // element from the previous rebuild.
        inlines.Clear();
        _currentWordElement = null;
        _currentWordRun = null;

        // Each brush falls back to a fixed colour when the resource key is missing or is not a
        // Brush.
        Brush textBrush = ResolveBrush("Brush.Text", Brushes.Black);
        Brush spokenBrush = ResolveBrush("Brush.Spoken", Brushes.Gray);
        Brush accentBrush = ResolveBrush("Grad.Accent", Brushes.MediumPurple);

        // Spoken portion (gray).
        if (spokenEnd > 0)
        {
            inlines.Add(new Run(Slice(text, 0, spokenEnd)) { Foreground = spokenBrush });
        }

        // Current word: rounded accent pill; longer runs get a highlighted run instead.
        if (hl > 0)
        {
            var word = Slice(text, hs, hl);
            // Words up to 22 characters become a Border inside an InlineUIContainer, which is a
            // single box. Longer words use a Run with a background, which can still wrap across
            // lines.
            if (word.Length <= PillMaxChars)
            {
                var pill = new Border
                {
                    Background = accentBrush,
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(7, 1, 7, 2),
                    Child = new TextBlock { Text = word, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold },
                };
                _currentWordElement = pill;
                // Centre alignment keeps the taller padded pill vertically centred on the text
                // line.
                inlines.Add(new InlineUIContainer(pill) { BaselineAlignment = BaselineAlignment.Center });
            }
            else
            {
                var run = new Run(word) { Background = accentBrush, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold };
                _currentWordRun = run;
                inlines.Add(run);
            }
        }

        // Remaining text.
        if (hEnd < len)
        {
            inlines.Add(new Run(Slice(text, hEnd, len - hEnd)) { Foreground = textBrush });
        }

        ScrollCurrentWordIntoView();
    }

    /// <summary>
    /// Scrolls the reader so the current word sits at the middle of the visible viewport.
    /// Runs after the inlines rebuild via Dispatcher.BeginInvoke at Loaded priority so
    /// TransformToAncestor has a measured layout. Best-effort; never throws.
    /// </summary>
    private void ScrollCurrentWordIntoView()
    {
        // With no highlighted word there is nothing to scroll to, so no dispatcher work is queued.
        if (_currentWordElement is null && _currentWordRun is null)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Scroller is null)
            {
                return;
            }

            try
            {
                // Prefer the InlineUIContainer's element (pill) for an exact position; fall back to the Run's character rect.
                double wordY;
                if (_currentWordElement is not null)
                {
                    // The point is relative to the ScrollViewer's visible area, so it already
                    // accounts for the current scroll offset.
                    var p = _currentWordElement.TransformToAncestor(Scroller).Transform(new Point(0, 0));
                    wordY = p.Y;
                }
                else if (_currentWordRun is not null && ReaderText is not null)
                {
                    // Fallback for very long words: measure the run region via the TextPointer rect.
                    var rect = _currentWordRun.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                    if (rect.IsEmpty)
                    {
                        return;
                    }

                    var p = ReaderText.TransformToAncestor(Scroller).Transform(rect.TopLeft);
                    wordY = p.Y;
                }
                else
                {
                    return;
                }

                // Converts the word's viewport position into a content offset and subtracts half
                // the viewport height. For example, offset 100, wordY 300 and a 200-high viewport
                // give a target of 300, which puts the word 100 px down, the middle of the view.
                var target = Scroller.VerticalOffset + wordY - (Scroller.ViewportHeight / 2.0);
                // Near the top of the text the target goes negative, so it is floored at 0.
                Scroller.ScrollToVerticalOffset(Math.Max(0, target));
            }
            catch
            {
                // Best-effort.
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private Brush ResolveBrush(string key, Brush fallback)
        => TryFindResource(key) as Brush ?? fallback;

    // Max length for the rounded pill treatment; longer runs use a highlighted run.
    private const int PillMaxChars = 22;

    /// <summary>
    /// If max is below min, max is raised to min, so Clamp(5, 0, -2) returns 0 instead of an
    /// inverted range.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (max < min)
        {
            max = min;
        }

        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    /// <summary>
    /// Start and length are both clamped so Substring never throws. For example, Slice("abc", 2, 5)
    /// returns "c" and Slice("abc", 9, 1) returns "".
    /// </summary>
    private static string Slice(string text, int start, int len)
    {
        if (start < 0)
        {
            start = 0;
        }

        if (start > text.Length)
        {
            start = text.Length;
        }

        if (len < 0)
        {
            len = 0;
        }

        if (start + len > text.Length)
        {
            len = text.Length - start;
        }

        return text.Substring(start, len);
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        if (_suppressSave)
        {
            return;
        }

        // Left/Top can be NaN before the window has a position; such a value is not worth saving.
        if (double.IsNaN(Left) || double.IsNaN(Top))
        {
            return;
        }

        // Stop followed by Start restarts the full 400 ms interval.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void OnSaveTimerTick(object? sender, EventArgs e)
    {
        _saveTimer.Stop();
        SavePositionNow();
    }

    private void SavePositionNow()
    {
        if (double.IsNaN(Left) || double.IsNaN(Top))
        {
            return;
        }

        // The delegate writes these captured coordinates, not the window's live properties.
        var left = Left;
        var top = Top;
        _settings.Update(s =>
        {
            s.ExpandedPlayerLeft = left;
            s.ExpandedPlayerTop = top;
        });
    }

    private void RestorePosition()
    {
        _suppressSave = true;
        try
        {
            var s = _settings.Settings;
            double left, top;
            // A saved position is used only when both coordinates exist; otherwise the window is
            // centred in the primary screen's work area.
            if (s.ExpandedPlayerLeft is double sl && s.ExpandedPlayerTop is double st)
            {
                left = sl;
                top = st;
            }
            else
            {
                var area = SystemParameters.WorkArea;
                left = area.Left + (area.Width - ActualWidth) / 2.0;
                top = area.Top + (area.Height - ActualHeight) / 2.0;
            }

            // Saved coordinates may point at a monitor that is no longer attached, so they are
            // clamped into the virtual screen.
            var (clampedLeft, clampedTop) = ClampToVirtualScreen(left, top);
            Left = clampedLeft;
            Top = clampedTop;
        }
        finally
        {
            _suppressSave = false;
        }
    }

    private (double, double) ClampToVirtualScreen(double left, double top)
    {
        var vsLeft = SystemParameters.VirtualScreenLeft;
        var vsTop = SystemParameters.VirtualScreenTop;
        var vsWidth = SystemParameters.VirtualScreenWidth;
        var vsHeight = SystemParameters.VirtualScreenHeight;
        // Before layout ActualWidth/ActualHeight are 0, so the declared Width/Height are used
        // instead.
        var w = ActualWidth > 0 ? ActualWidth : Width;
        var h = ActualHeight > 0 ? ActualHeight : Height;
        var maxLeft = vsLeft + vsWidth - w;
        var maxTop = vsTop + vsHeight - h;
        // Keeps the whole window on the virtual screen. With the screen at 0 and 1920 wide and a
        // window 400 wide, maxLeft is 1520, so a left of 1800 becomes 1520. A window wider than
        // the screen is pinned to its left edge.
        var cl = maxLeft >= vsLeft ? Math.Clamp(left, vsLeft, maxLeft) : vsLeft;
        var ct = maxTop >= vsTop ? Math.Clamp(top, vsTop, maxTop) : vsTop;
        return (cl, ct);
    }
}
