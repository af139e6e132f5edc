/*
 * Turns a solid brush into a vertical gradient for button backgrounds; any other input or target
 * type yields UnsetValue, and ConvertBack always returns UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TordeLin
{
    public sealed class ButtonBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The top colour has its channels scaled by 1.25, and the gradient reaches the
            // original colour at 90% of the height.
            if (targetType.IsAssignableFrom(typeof(LinearGradientBrush)) && value is SolidColorBrush brush)
                return new LinearGradientBrush(Color.Multiply(brush.Color, 1.25f), brush.Color, new Point(0, 0), new Point(0, 0.9));

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
