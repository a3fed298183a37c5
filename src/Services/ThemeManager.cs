/*
 * Chooses light or dark from the Theme setting, or from the Windows app theme when the setting
 * follows the system, and swaps the matching theme dictionary into the application's merged
 * resources. The choice runs again on every settings Changed event, and the swap is skipped when
 * that dictionary is already applied. TitleBarTheme keeps the chosen mode in a static flag that
 * ThemeManager sets, and recolours native title bars through the DWM immersive dark mode
 * attribute.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using DorreTix.Models;
namespace DorreTix.Services;

/// <summary>Swaps merged theme resource dictionaries based on settings.</summary>
public sealed class ThemeManager
{
    private readonly ISettingsService _settings;
    /// <summary>
    /// Pack URI of the dictionary last swapped in; it stays null until the first swap.
    /// </summary>
    private string? _appliedUri;

    public ThemeManager(ISettingsService settings)
    {
        _settings = settings;
        _settings.Changed += (_, _) => Apply();
    }

    public void Apply()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var dark = _settings.Settings.Theme switch
        {
            ThemeMode.Light => false,
            ThemeMode.Dark => true,
            _ => IsSystemDark(),
        };
        // This is set before the early return below, so the flag follows the current choice even
        // when no dictionary swap happens.
        TitleBarTheme.IsDark = dark;

        var uri = dark
            ? "pack://application:,,,/Themes/Dark.xaml"
            : "pack://application:,,,/Themes/Light.xaml";

        if (string.Equals(uri, _appliedUri, StringComparison.Ordinal))
        {
            return;
        }

        var source = new Uri(uri, UriKind.Absolute);
        _appliedUri = uri;

        var merged = app.Resources.MergedDictionaries;
        ResourceDictionary? existing = null;
        foreach (var dict in merged)
        {
            // The theme dictionary is recognised by its Brush.Background key. It is replaced at
            // the same index so the order of the other merged dictionaries is kept, and with none
            // found the new one goes first, where any later dictionary overrides its keys.
            if (dict.Contains("Brush.Background"))
            {
                existing = dict;
                break;
            }
        }

        var newDict = new ResourceDictionary { Source = source };
        if (existing is not null)
        {
            var index = merged.IndexOf(existing);
            merged[index] = newDict;
        }
        else
        {
            merged.Insert(0, newDict);
        }

        TitleBarTheme.ApplyToAll();
    }

    private static bool IsSystemDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            if (value is int i)
            {
                // AppsUseLightTheme is 0 for dark apps; a missing key, a missing value or a
                // non-integer value reads as light.
                return i == 0;
            }
        }
        catch
        {
            // fall through
        }

        return false;
    }
}

/// <summary>Colours a window's native title bar to match the active theme (Windows 10 1809+ immersive dark mode).</summary>
public static class TitleBarTheme
{
    /// <summary>
    /// DWM attribute numbers; 19 is tried only when setting 20 returns a non-zero result.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeOld = 19;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        System.IntPtr hwnd, int attribute, ref int value, int size);

    public static bool IsDark { get; set; }

    public static void Apply(Window? window)
    {
        if (window is null)
        {
            return;
        }

        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A window with no native handle yet cannot be styled, so nothing is done for it.
            if (hwnd == System.IntPtr.Zero)
            {
                return;
            }

            int value = IsDark ? 1 : 0;
            if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref value, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeOld, ref value, sizeof(int));
            }
        }
        catch
        {
            // Cosmetic only - never let it affect the app.
        }
    }

    public static void ApplyToAll()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        foreach (Window w in app.Windows)
        {
            Apply(w);
        }
    }
}
