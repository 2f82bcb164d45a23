/*
 * Turns a path-markup string from a WPF binding into a Geometry. Blank, non-string or unparsable
 * values give Geometry.Empty, so the element draws nothing instead of the binding throwing. Only
 * one-way conversion is supported.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PelveRio.Commands.Formwork
{
    public class StringToGeometryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string s && !string.IsNullOrWhiteSpace(s))
                try
                {
                    return System.Windows.Media.Geometry.Parse(s);
                }
                catch
                {
                    return System.Windows.Media.Geometry.Empty;
                }

            return System.Windows.Media.Geometry.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
