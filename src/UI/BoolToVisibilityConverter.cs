using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorreTix.UI;

/// <summary>
/// Converts a Boolean to <see cref="Visibility"/> (Visible when true, Collapsed when false), with an
/// optional inverse behavior via <see cref="Invert"/> or a converter parameter of "Invert", "Inverse" or "!".
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool input counts as false, so it gives Collapsed, or Visible when inverted.
        var flag = value is bool b && b;
        if (ShouldInvert(parameter))
        {
            flag = !flag;
        }

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Hidden and Collapsed both convert back to false before any inversion.
        var flag = value is Visibility v && v == Visibility.Visible;
        if (ShouldInvert(parameter))
        {
            flag = !flag;
        }

        return flag;
    }

    /// <summary>
    /// The property and the parameter do not cancel out; either one alone inverts.
    /// </summary>
    private bool ShouldInvert(object parameter) =>
        Invert || (parameter is string s && (s.Equals("Invert", StringComparison.OrdinalIgnoreCase) ||
                                             s.Equals("Inverse", StringComparison.OrdinalIgnoreCase) ||
                                             s == "!"));
}
