/*
 * Picks the display text for a series from two bound values, checked in this order: an indicator
 * in the second slot gives its Name, or its type name when the name is blank; then a non-blank
 * string in the first slot; then the ToString of any other real second value; and finally the text
 * "Close".
 */
using System;
using System.Windows;
using System.Windows.Data;
using GalteVan.Core.DataCalc;
using System.Windows.Controls;
using System.Linq.Expressions;

namespace GalteVan.Core.CustomProperties.Converters
{
    public class SeriesNameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length > 1 && values[1] is IndicatorBase indicator)
            {
                return string.IsNullOrWhiteSpace(indicator.Name) ? indicator.GetType().Name : indicator.Name;
            }

            if (values.Length > 0 && values[0] is string name && !string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            // UnsetValue and DoNothing are binding placeholders rather than data, so they fall
            // through to the default text.
            if (values.Length > 1 && values[1] is not null && values[1] != DependencyProperty.UnsetValue && values[1] != Binding.DoNothing)
            {
                return values[1].ToString();
            }

            return "Close";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
