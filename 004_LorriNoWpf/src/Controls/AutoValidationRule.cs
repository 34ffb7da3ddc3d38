/*
 * Checks a value entered at a binding target against a validator found for the bound source
 * property. Validate first resolves the property and validator again whenever the binding's data
 * item changes. It then brings the value to the property's type, back through the binding's own
 * converter and then through a TypeConverter if the type still does not fit. The result and the
 * data item go to the validator delegate, whose null return means valid and any other string is
 * the error text. Conversion failures get their text from GetCantConvertMessage.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using LorriNo.Core.DataAccess;
using System;
using LorriNo.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace LorriNo.Wpf.Controls
{
    class AutoValidationRule : ValidationRule
    {
        private Binding _binding;
        private BindingExpression _expression;
        private Validator _validator;
        private object _dataItem;
        private PropertyInfo _targetProperty;

        public AutoValidationRule(Binding binding, BindingExpression expression)
        {
            _binding = binding;
            _expression = expression;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            object newValue = value;
            // A reference comparison: a new data item may have a different type, so the cached
            // property and validator are replaced. If the data item is null on the first call,
            // nothing is resolved and the result is the No Property failure.
            if(_dataItem != _expression.DataItem)
                RefreshValidator();
            if(_targetProperty == null)
                return new ValidationResult(false, "No Property \"" + _binding.Path.Path + "\"");
            if(_binding.Converter != null)
                try
                {
                    newValue = _binding.Converter.ConvertBack(value, _targetProperty.PropertyType,
                        _binding.ConverterParameter, cultureInfo);
                }
                catch(Exception ex)
                {
                    return new ValidationResult(false, GetCantConvertMessage(ex, _binding.Converter.GetType()));
                }
            // A TypeConverterAttribute on the property is loaded by its type name; if that type
            // cannot be found or created, the default converter for the property type is used.
            if(newValue != null && !_targetProperty.PropertyType.IsAssignableFrom(newValue.GetType()))
            {
                TypeConverter convertor = null;
                if (Attribute.IsDefined(_targetProperty, typeof(TypeConverterAttribute)))
                {
                    string converterTypeName = 
                        (Attribute.GetCustomAttribute(_targetProperty, typeof(TypeConverterAttribute)) as TypeConverterAttribute).ConverterTypeName;
                    Type type = Type.GetType(converterTypeName);
                    if (type == null)
                        TraceCantLoadTypeConverterType(converterTypeName);
                    else
                    {
                        try
                        {
                            convertor = Activator.CreateInstance(type) as TypeConverter;
                        }
                        catch
                        {
                            TraceCantLoadTypeConverterType(converterTypeName);
                        }
                    }
                }
                if (convertor == null)
                    convertor = TypeDescriptor.GetConverter(_targetProperty.PropertyType);
                if (!convertor.CanConvertFrom(newValue.GetType()))
                    return new ValidationResult(false, string.Format(
                        "Incompatible Value Type: Value {0}, Type {1}, Property {2}.{3}, Expecting {4}",
                        newValue, newValue == null ? "(null)" : newValue.GetType().FullName,
                            _targetProperty.DeclaringType.Name, _targetProperty.Name, _targetProperty.PropertyType.FullName));
                try
                {
                    // No type descriptor context is given; the culture is the one the binding
                    // passed in.
                    newValue = convertor.ConvertFrom(null, cultureInfo, newValue);
                }
                catch(Exception ex)
                {
                    return new ValidationResult(false, GetCantConvertMessage(ex, convertor.GetType()));
                }
            }
            if(_validator != null)
            {
                string result = _validator(_expression.DataItem, newValue);
                return new ValidationResult(result == null, result);
            }
            else
                return new ValidationResult (true, string.Empty);
        }

        /// <summary>
        /// A ConversionErrorMessageAttribute declared directly on the converter class takes
        /// precedence. Otherwise Int16, int, Int64 and double properties, nullable or not, get a
        /// fixed message, and other types get the exception text. Example: "abc" for an int?
        /// property with no attribute gives "Value must be a number".
        /// </summary>
        private object GetCantConvertMessage(Exception ex, Type convertorType)
        {
            ConversionErrorMessageAttribute[] attrs =
                convertorType.GetCustomAttributes(typeof(ConversionErrorMessageAttribute), false) as
                    ConversionErrorMessageAttribute[];
            if (attrs.Length > 0)
                return attrs[0].Message;
            if (_targetProperty.PropertyType != typeof(int) && _targetProperty.PropertyType != typeof(int?) &&
                _targetProperty.PropertyType != typeof(double) && _targetProperty.PropertyType != typeof (double?) &&
                _targetProperty.PropertyType != typeof(Int16) && _targetProperty.PropertyType != typeof(Int16?) &&
                _targetProperty.PropertyType != typeof(Int64) && _targetProperty.PropertyType != typeof(Int64?))
                return ex.Message;
            else
                return "Value must be a number";
        }

        private void TraceCantLoadTypeConverterType(string converterTypeName)
        {
        }

        private void RefreshValidator()
        {
            InitializeValidator();
            _dataItem = _expression.DataItem;
        }

        /// <summary>
        /// Walks the binding path one dotted segment at a time against declared property types. For
        /// Address.City it finds Address on the data item's type, then City on the type of Address.
        /// Any segment that does not resolve clears both the property and the validator.
        /// </summary>
        private void InitializeValidator()
        {
            if(_expression.DataItem == null)
            {
                _targetProperty = null;
                _validator = null;
                return;
            }
            Type type = _expression.DataItem.GetType();
            string path = _binding.Path.Path;
            PropertyInfo property = type.GetProperty(path);
            int index = path.IndexOf('.');
            while(index >= 0)
            {
                property = type.GetProperty(path.Substring(0, index));
                if(property == null)
                {
                    _targetProperty = null;
                    _validator = null;
                    return;
                }
                type = property.PropertyType;
                path = path.Substring(index + 1);
                property = type.GetProperty(path);
                index = path.IndexOf('.');
            }
            if(property == null)
            {
                _targetProperty = null;
                _validator = null;
                return;
            }
            _targetProperty = property;
            _validator = PropertyValidation.GetValidator(property);
        }

        /// <summary>
        /// The data item that the cached property and validator were resolved for.
        /// </summary>
        public object DataItem
        {
            get { return _dataItem; }
        }

        /// <summary>
        /// Name of the resolved source property, or null when the path did not resolve.
        /// </summary>
        public string PropertyName
        {
            get { return _targetProperty == null ? null : _targetProperty.Name; }
        }

        public BindingExpression BindingExpression
        {
            get { return _expression; }
        }
    }
}
