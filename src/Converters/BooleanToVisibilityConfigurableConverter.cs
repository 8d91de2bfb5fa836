using System;
using System.Windows;
using System.Windows.Data;

namespace Cropping.Converters
{
    /// <summary>
    /// Converter for boolean values for xaml.
    /// Allows the use of configurable converter parameters.
    /// </summary>
    public class BooleanToVisibilityConfigurableConverter : IValueConverter
    {
        /// <summary>
        /// Set when the value is false, the result is Hidden, otherwise Collapsed.
        /// </summary>
        public bool Hide { get; set; }

        /// <summary>
        /// Inverted logic.
        /// </summary>
        public bool Inverse { get; set; }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible when the value differs from Inverse; for example value false with Inverse
            // true is Visible. The value must be a bool, otherwise the cast throws.
            return ((bool)value) != Inverse
                ? Visibility.Visible
                : Hide ? Visibility.Hidden : Visibility.Collapsed;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any state other than Visible, whether Hidden or Collapsed, converts back to the
            // false side, so Hide does not affect the reverse direction.
            return (Visibility)value == Visibility.Visible ? !Inverse : Inverse;
        }
    }
}
