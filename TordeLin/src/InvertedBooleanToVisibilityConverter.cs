/*
 * Shows content when a flag is false by mapping true to Collapsed and false, null or non-boolean
 * input to Visible. ConvertBack returns true for Hidden, Collapsed or non-Visibility input.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TordeLin
{
    public sealed class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Starts as visible so that null or unexpected values leave the element shown.
            bool hide = false;
            if (value is bool b)
                hide = b;
            else if (value is bool?)
            {
                var bn = (bool?)value;
                hide = bn.HasValue && bn.Value;
            }

            return hide ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is Visibility)
            {
                var visibility = (Visibility)value;
                return visibility != Visibility.Visible;
            }

            return true;
        }
    }
}
