/*
 * A one-way converter that clamps a double to at least 60. For example, 40 becomes 60 and 100
 * stays 100. Any value that is not a double becomes null, and converting back yields UnsetValue.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace FENVALIN.UI
{
    class WidthToMaxSideLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (value is double) ? (double?)(Math.Max((double)value, 6*10)) : null;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => DependencyProperty.UnsetValue;
    }
}
