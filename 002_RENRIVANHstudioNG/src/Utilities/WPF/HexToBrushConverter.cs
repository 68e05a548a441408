using System;
using System.Windows.Data;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.Utilities.WPF
{
    /// <summary>
    /// One-way converter: a colour string such as "#FF00FF00" becomes a SolidColorBrush of that
    /// colour. ConvertBack always throws NotSupportedException.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Brush))]
    public class HexToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString((string)value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
