using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorreTix.UI;

/// <summary>
/// Maps null/empty/whitespace strings to <see cref="Visibility.Collapsed"/> and anything else to
/// <see cref="Visibility.Visible"/>.
/// </summary>
public sealed class NonEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Visibility is never mapped back to a string.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
