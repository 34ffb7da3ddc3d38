using System;
using System.Windows.Media;
using LorriNo.Core.DataAccess;

namespace LorriNo.Wpf.Basic
{
    /// <summary>
    /// Lets the data layer save SolidColorBrush properties as ColorHelper's colour names.
    /// </summary>
    public class SolidColorBrushSavedType : IUserSavedPropertyType
    {
        public Type PropertyType
        {
            get { return typeof(SolidColorBrush); }
        }

        public string ToString(object value)
        {
            return ColorHelper.ToString((SolidColorBrush)value);
        }

        public object Parse(string value)
        {
            return ColorHelper.Parse(value);
        }
    }
}
