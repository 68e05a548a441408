/*
 * WPF converter that shows a CellFeature as its name from CellFeatures.Name and passes any other
 * value through unchanged. Converting back always throws NotSupportedException, so bindings using
 * it must be one-way.
 */
using System;
using System.Windows.Data;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Utilities.WPF
{
    [ValueConversion(typeof(CellFeature), typeof(string))]
    public class CellFeatureToNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is CellFeature)
                return CellFeatures.Name((CellFeature)value);
            else
                return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
