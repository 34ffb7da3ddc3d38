/*
 * Formats bound values as text for display and parses edited text back into the binding's target
 * type. Convert uses a non-empty string parameter as a composite format string in the current
 * culture, and otherwise falls back to ToString. ConvertBack goes through ParseAnything, which
 * handles enums, types that carry a TypeConverterAttribute, plain types through
 * Convert.ChangeType, and nullable types by parsing the underlying type.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.ComponentModel;

namespace LorriNo.Wpf.Converters
{
    [ValueConversion(typeof(object), typeof(string))]
    public class FormattingConverter : IValueConverter 
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null, non-string or empty parameter means no formatting, and a null value then
            // shows as an empty string.
            if (!(parameter is string) || String.IsNullOrEmpty((string)parameter))
            {
                return value == null ? String.Empty : value.ToString();
            }
            // The value is argument {0} and the culture argument is ignored; for example, the
            // parameter "{0:N2}" with 3.14159 gives "3.14".
            return String.Format(CultureInfo.CurrentCulture, (string)parameter, value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The edited value is cast to string before parsing, and the current culture is used
            // here too.
            return ParseAnything(targetType, (string)value, CultureInfo.CurrentCulture);
        }

        private object ParseAnything(Type type, string value, CultureInfo culture)
        {
            if (type.IsEnum)
            {
                // Enum.Parse accepts a member name or a numeric string.
                return Enum.Parse(type, value);
            }
            TypeConverterAttribute[] attrs = (TypeConverterAttribute[])type.GetCustomAttributes(typeof(TypeConverterAttribute), true);
            if (attrs.Length > 0)
            {
                // The converter is created from the first attribute's type name, so that type must
                // resolve by name and have a parameterless constructor.
                TypeConverter tc = (TypeConverter)Activator.CreateInstance(Type.GetType(attrs[0].ConverterTypeName));
                return tc.ConvertFromString(value);
            }
            else
            {
                Type utype = Nullable.GetUnderlyingType(type);
                // Non-nullable types go straight to ChangeType.
                if (utype == type || utype == null)
                {
                    object res;
                    try
                    {
                        res = System.Convert.ChangeType(value, type, culture);
                    }
                    catch (Exception ex)
                    {
                        // Unparseable text is an error, so the binding's validation reports it.
                        throw new FormatException("\"" + value + "\" is not a valid " + type.Name, ex);
                    }

                    return res;
                }
                else if (String.IsNullOrEmpty(value))
                    return null;
                else
                    return Activator.CreateInstance(type, ParseAnything(utype, value, culture));
            }
        }
    }
}
