using System;
using System.Globalization;
using System.Windows.Data;
using DorreTix.Models;

namespace DorreTix.UI;

/// <summary>
/// Shows an enum value as readable text in the settings combos — WPF's default enum display
/// shows the raw identifier (<c>TogglePause</c>). Converting back always returns
/// <see cref="Binding.DoNothing"/>, so no display-to-value parsing ever happens.
/// </summary>
public sealed class EnumDisplayConverter : IValueConverter
{
    /// <summary>
    /// Values not listed in a nested switch fall back to the enum identifier, so a newly added
    /// member shows raw text rather than failing.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch
        {
            ThemeMode mode => mode switch
            {
                ThemeMode.System => "Follow system",
                ThemeMode.Light => "Light",
                ThemeMode.Dark => "Dark",
                _ => mode.ToString(),
            },
            CaptureMethod method => method switch
            {
                CaptureMethod.Clipboard => "Clipboard (simulated Ctrl+C)",
                CaptureMethod.UiAutomation => "UI Automation (with clipboard fallback)",
                _ => method.ToString(),
            },
            HotkeyPlayingBehavior behavior => behavior switch
            {
                HotkeyPlayingBehavior.TogglePause => "Pause / resume",
                HotkeyPlayingBehavior.ReadNewSelection => "Read the new selection",
                _ => behavior.ToString(),
            },
            null => string.Empty,
            _ => value.ToString() ?? string.Empty,
        };

    /// <summary>
    /// One-way only: selecting an item never writes a display string back to the bound property.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
