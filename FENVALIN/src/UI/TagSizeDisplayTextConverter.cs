using FENVALIN.Lib;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace FENVALIN.UI
{
    /// <summary>
    /// Shows a tag size in the drawing's units ("1/4" or "10 mm"); IsMetric is set by the layer
    /// settings from the document.
    /// </summary>
    public class TagSizeDisplayTextConverter : IValueConverter
    {
        public bool IsMetric { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TagSizeInches size ? size.GetDisplayText(IsMetric) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Enum.GetValues<TagSizeInches>().FirstOrDefault(p => p.GetDisplayText(IsMetric) == value as string);
        }
    }
}
