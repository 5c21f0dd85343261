/*
 * Converts a WPF Color into a SolidColorBrush for bindings, and back again. It serves directly as
 * a XAML markup extension, so no resource declaration is needed. ProvideValue hands back one
 * shared static instance, and a value of any other type yields DependencyProperty.UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CalteBex.Converters
{
    // Usage: Background="{Binding Color1, Converter={fli:ColorToBrushExtension}}"
    //
    // where 'fli' as declared as: xmlns:fli="clr-namespace:CalteBex.Converters;assembly=CalteBex"

    public class ColorToBrushExtension : ValueConverterBase
    {

        /// <summary>
        /// Created on the first ProvideValue call and then reused by every later XAML use.
        /// </summary>
        private static ColorToBrushExtension _converter;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null)
                _converter = new ColorToBrushExtension();

            return _converter;
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding engine that no value was produced, so the target keeps
            // its fallback or default instead of receiving null.
            object returnValue = DependencyProperty.UnsetValue;

            if (value is Color)
            {
                returnValue = new SolidColorBrush((Color)value);
            }

            return returnValue;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object returnValue = DependencyProperty.UnsetValue;

            if ((value is SolidColorBrush))
            {
                returnValue = ((SolidColorBrush)value).Color;
            }

            return returnValue;
        }
    }
}
