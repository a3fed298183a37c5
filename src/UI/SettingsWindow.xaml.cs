using System.Windows;
using System.Windows.Input;
using DorreTix.Models;
using DorreTix.ViewModels;

namespace DorreTix.UI;

/// <summary>
/// The settings window. The panes live in <c>SettingsWindow.xaml</c>; this code-behind only
/// wires the two behaviours that are clearer as code than as bindings: hotkey recording (arm a
/// capture, then turn a key press into a <see cref="HotkeySpec"/> and hand it to the view model)
/// and the close button.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;

    /// <summary>The slot <see cref="_vm"/> is currently capturing for, or null when idle.</summary>
    private int? _capturingHotkeyId;

    public SettingsWindow(SettingsViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        Title = "DorreTix Settings";

        // Preview events so the capture handler sees the keys before the focused buttons do.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    // ------------- Hotkeys -------------

    private void OnSetHotkeyClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag parses as an int start a capture; any other sender is ignored.
        if (sender is FrameworkElement { Tag: var tag }
            && tag is not null
            && int.TryParse(tag.ToString(), out int id))
        {
            BeginCapture(id);
        }
    }

    private void BeginCapture(int id)
    {
        _capturingHotkeyId = id;
        CaptureHint.Visibility = Visibility.Visible;
        // Focus moves to the window so the key press is not also delivered as a click to the
        // focused Set button.
        Keyboard.Focus(this);
    }

    private void EndCapture()
    {
        _capturingHotkeyId = null;
        CaptureHint.Visibility = Visibility.Collapsed;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When no capture is armed, keys pass through untouched.
        if (_capturingHotkeyId is not int id) return;

        // Esc cancels the capture so the binding stays as it was.
        if (e.Key == Key.Escape)
        {
            EndCapture();
            e.Handled = true;
            return;
        }

        // Alt keystrokes surface as Key.System, with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ignore a bare modifier press; wait for the actual key.
        if (IsModifierKey(key)) return;

        HotkeySpec? chord = BuildSpec(key, Keyboard.Modifiers);
        // Unmappable keys leave the capture armed and the event unhandled, so the user can try
        // another key.
        if (chord is null) return;

        e.Handled = true;
        // Capture ends before SetHotkey so the slot is idle whatever the view model does with the
        // chord.
        EndCapture();
        _vm.SetHotkey(id, chord);
    }

    /// <summary>Builds a spec from a WPF key + modifier flags; null for keys WPF leaves unmapped.</summary>
    private static HotkeySpec? BuildSpec(Key key, ModifierKeys modifiers)
    {
        // A zero virtual-key code marks a key with no mapping.
        uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0) return null;

        uint mods = 0;
        if (modifiers.HasFlag(ModifierKeys.Control)) mods |= 0x0002; // MOD_CONTROL
        if (modifiers.HasFlag(ModifierKeys.Alt))     mods |= 0x0001; // MOD_ALT
        if (modifiers.HasFlag(ModifierKeys.Shift))   mods |= 0x0004; // MOD_SHIFT
        if (modifiers.HasFlag(ModifierKeys.Windows)) mods |= 0x0008; // MOD_WIN

        // Modifiers holds the Win32 RegisterHotKey flag bits and Key the virtual-key code, so a
        // press of Ctrl+Shift+F5 stores Modifiers 0x0006.
        return new HotkeySpec { Modifiers = mods, Key = vk };
    }

    private static bool IsModifierKey(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin
            or Key.System;

    // ------------- Window -------------

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
