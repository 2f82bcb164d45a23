/*
 * Maps a bool binding value to Visible or Collapsed, one-way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PelveRio.SheetBridge.UI.Converters;

/// <summary>
/// Bool → <see cref="Visibility"/>. A parameter of "inverse" flips the mapping.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool values count as false, so they collapse, or show when "inverse" is
        // given.
        bool flag = value is bool b && b;
        if (parameter is string s && s.Equals("inverse", StringComparison.OrdinalIgnoreCase))
            flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Throws, so bindings using this converter must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
