/*
 * Marks a converter class with the error text that AutoValidationRule reports when that converter
 * throws.
 */
using System;

namespace LorriNo.Wpf.Controls
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConversionErrorMessageAttribute : Attribute
    {
        public readonly string Message;

        public ConversionErrorMessageAttribute(string message)
        {
            Message = message;
        }
    }
}
