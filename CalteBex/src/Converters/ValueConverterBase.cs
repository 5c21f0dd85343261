using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace CalteBex.Converters
{
    /// <summary>
    /// Base of the converters that XAML names as markup extensions; each converter gives its own instance from ProvideValue.
    /// </summary>
    public abstract class ValueConverterBase : MarkupExtension, IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}
