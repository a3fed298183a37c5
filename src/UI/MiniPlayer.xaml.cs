/*
 * Keeps a small player window from taking focus, and remembers where it was left on screen. The
 * constructor wires load, move and close events: on load the saved position, or a default spot
 * near the bottom centre of the work area, is clamped to the virtual screen and applied. Moves are
 * debounced by a 400ms timer before being written to settings. A suppress flag stops the restore
 * from scheduling a save, and closing flushes any pending save.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DorreTix.Capture;
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.ViewModels;
using System.Windows.Threading;

namespace DorreTix.UI;

public partial class MiniPlayer : Window
{
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 3;

    private readonly ISettingsService _settings;
    private bool _suppressSave;
    private readonly DispatcherTimer _saveTimer;

    public MiniPlayer(MiniPlayerViewModel vm, ISettingsService settings)
    {
        InitializeComponent();
        DataContext = vm;
        _settings = settings;
        // Showing the window does not pull focus away from the window the user is working in.
        ShowActivated = false;
        // The timer is created stopped; OnLocationChanged starts it and each tick stops it, so it
        // behaves as a one-shot.
        _saveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        _saveTimer.Tick += OnSaveTimerTick;
        Loaded += OnLoaded;
        LocationChanged += OnLocationChanged;
        Closed += OnClosed;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // The window handle only exists once the source is initialized, which is why the styles
        // are applied here and not in the constructor.
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = Win32.GetWindowLong(hwnd, GwlExStyle);
        // OR-ing keeps the existing extended styles; no-activate keeps focus elsewhere, and
        // tool-window keeps the window off the taskbar and Alt+Tab.
        Win32.SetWindowLong(hwnd, GwlExStyle, exStyle | WsExNoActivate | WsExToolWindow);

        var source = HwndSource.FromHwnd(hwnd);
        source?.AddHook(NoActivateHook);
    }

    private static IntPtr NoActivateHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets the click through without activating
        // the window; every other message passes on with handled left false.
        if (msg == WmMouseActivate)
        {
            handled = true;
            return new IntPtr(MaNoActivate);
        }

        return IntPtr.Zero;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Flush any in-flight debounce so the next launch restores the window
        // where the user actually left it.
        if (_saveTimer.IsEnabled)
        {
            _saveTimer.Stop();
            SavePositionNow();
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        RestorePosition();
    }

    private void OnDragHandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, hence the check.
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    // Position changes fire on every pixel while the user drags. Restart a
    // 400ms one-shot timer instead of saving settings on every
    // LocationChanged event — otherwise the UI hitches mid-drag.
    private void OnLocationChanged(object? sender, EventArgs e)
    {
        if (_suppressSave)
        {
            return;
        }

        // Left and Top are NaN until the window has been positioned, and there is nothing to save
        // before that.
        if (double.IsNaN(Left) || double.IsNaN(Top))
        {
            return;
        }

        // Stopping before starting resets the countdown, so the save happens 400ms after the last
        // move.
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

        // Copied into locals so the settings update stores the position as of this moment.
        var left = Left;
        var top = Top;

        _settings.Update(s =>
        {
            s.MiniPlayerLeft = left;
            s.MiniPlayerTop = top;
        });
    }

    private void RestorePosition()
    {
        // Setting Left and Top below raises LocationChanged; the flag makes those events return
        // early, and the finally clears it even if the restore throws.
        _suppressSave = true;
        try
        {
            var settings = _settings.Settings;

            double targetLeft;
            double targetTop;

            if (settings.MiniPlayerLeft is double left && settings.MiniPlayerTop is double top)
            {
                targetLeft = left;
                targetTop = top;
            }
            else
            {
                var workArea = SystemParameters.WorkArea;
                // Example: a work area 1920 wide ending at 1040 and a 300x80 window give left 810
                // and top 936.
                targetLeft = workArea.Left + (workArea.Width - ActualWidth) / 2;
                targetTop = workArea.Bottom - ActualHeight - 24;
            }

            var (clampedLeft, clampedTop) = ClampToVirtualScreen(targetLeft, targetTop);
            Left = clampedLeft;
            Top = clampedTop;
        }
        finally
        {
            _suppressSave = false;
        }
    }

    // Keep the window on a visible part of the virtual screen — guards against a
    // saved position pointing off-screen after monitor layout changes.
    private (double left, double top) ClampToVirtualScreen(double left, double top)
    {
        var vsLeft = SystemParameters.VirtualScreenLeft;
        var vsTop = SystemParameters.VirtualScreenTop;
        var vsWidth = SystemParameters.VirtualScreenWidth;
        var vsHeight = SystemParameters.VirtualScreenHeight;
        // Before layout ActualWidth can be 0, so the declared size is used instead.
        var windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        var windowHeight = ActualHeight > 0 ? ActualHeight : Height;

        var maxLeft = vsLeft + vsWidth - windowWidth;
        var maxTop = vsTop + vsHeight - windowHeight;

        // Example: a 1920-wide screen from 0 and a 300-wide window give maxLeft 1620, so a saved
        // left of 2500 becomes 1620; a window wider than the screen is pinned to vsLeft.
        var clampedLeft = maxLeft >= vsLeft ? Math.Clamp(left, vsLeft, maxLeft) : vsLeft;
        var clampedTop = maxTop >= vsTop ? Math.Clamp(top, vsTop, maxTop) : vsTop;

        return (clampedLeft, clampedTop);
    }
}
