/*
 * One-way WPF binding converter that turns a list into its item count. Convert checks the value
 * first, then picks the result type from targetType. ConvertBack always throws, so bindings that
 * use this converter must be one-way.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Windows.Data;

namespace MultiTimer.XamlUtils
{
    [ValueConversion(typeof(IList), typeof(int))]
    public class ListCountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IList listValue = value as IList;
            // A null or non-list value returns a boxed int 0 before targetType is checked, so even
            // a string target gets an int here.
            if (listValue == null) { return 0; }

            if (targetType == typeof(int) || targetType == typeof(object))
            {
                return listValue.Count;
            }
            else if (targetType == typeof(string))
            {
                // Example: a three-item list bound to a string property such as a TextBlock's Text
                // yields "3", formatted with the binding culture.
                return listValue.Count.ToString(culture);
            }
            else
            {
                throw new ArgumentOutOfRangeException("targetType", "targetType must be int");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new Exception("ListCountConverter is a one way converter");
        }
    }
}
