/*
 * Saves small settings objects as one versioned line of text and rebuilds them from it by
 * reflection. Subclasses declare a version through an attribute and mark each stored property with
 * a position and the range of versions it belongs to. ToInvariantString writes the current
 * version, a semicolon, and the marked values joined by '|', escaping strings and nested
 * configurations. Parse reads the version, selects the properties valid for it and converts each
 * value. It then builds the object with a constructor whose parameter types match those properties
 * in order, or else with a parameterless constructor followed by property setters.
 * WindowSizeAndPosition and MainWindowConfiguration use this to store and restore window placement
 * and main-window view state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;

namespace MultiTimer
{
    public class SavedConfiguration
    {
        /// <summary>
        /// Returns the marked properties ordered by their attribute Position. A null version
        /// selects only properties with no LastVersion, which is the set used for writing. A number
        /// selects properties whose FirstVersion is at or below it and whose LastVersion is absent
        /// or at or above it. Two properties with the same Position make SortedList.Add throw.
        /// </summary>
        static private IList<PropertyInfo> GetPropertiesList(Type type, int? version)
        {
            SortedList<int, PropertyInfo> properties = new SortedList<int, PropertyInfo>();
            foreach (PropertyInfo property in type.GetProperties())
            {
                ConfigurationPropertyAttribute[] version_attribute;
                version_attribute = (ConfigurationPropertyAttribute[])property.GetCustomAttributes(typeof(ConfigurationPropertyAttribute), false);
                if (version_attribute.Length > 0 &&
                    ((version == null && version_attribute[0].LastVersion == null) ||
                    (version_attribute[0].FirstVersion <= version &&
                    (version_attribute[0].LastVersion == null || version_attribute[0].LastVersion.Value >= version))))
                {
                    properties.Add(version_attribute[0].Position, property);
                }
            }
            return properties.Values;
        }

        public string ToInvariantString()
        {
            // GetType returns the runtime subclass, so that subclass's attribute and properties
            // are used, not SavedConfiguration's.
            Type type = GetType();
            ConfigurationVersionAttribute[] version_attribute = (ConfigurationVersionAttribute[])type.GetCustomAttributes(typeof(ConfigurationVersionAttribute), false);
            if (version_attribute.Length == 0) { throw new Exception("Type \"" + type.FullName + "\" doesn't have a [ConfigurationVersion] attribute"); }
            StringBuilder result = new StringBuilder();
            // Shape of the output: four doubles 10, 20, 800 and 600 give "N;10|20|800|600", where
            // N is the type's current version.
            result.Append(version_attribute[0].CurrentVersion.ToString(CultureInfo.InvariantCulture));
            result.Append(";");
            foreach (PropertyInfo property in GetPropertiesList(type, null))
            {
                Type property_type = property.PropertyType;
                object property_value = property.GetValue(this, null);
                if (property_type == typeof(string))
                {
                    // A null string or a null nested value writes nothing. They read back as an
                    // empty string and as null respectively.
                    if (property_value != null) { result.Append(Escape(property_value.ToString())); }
                }
                else if (property_type == typeof(int)) { result.Append(((int)property_value).ToString(CultureInfo.InvariantCulture)); }
                else if (property_type == typeof(double)) { result.Append(((double)property_value).ToString(CultureInfo.InvariantCulture)); }
                else if (property_type == typeof(DateTime)) { result.Append(((DateTime)property_value).ToString("o", CultureInfo.InvariantCulture)); }
                else if (property_type == typeof(DateTime?))
                {
                    if (property_value != null) { result.Append(((DateTime)property_value).ToString("o", CultureInfo.InvariantCulture)); }
                }
                else if (property_type == typeof(bool)) { result.Append((bool)property_value ? "t" : "f"); }
                else if (property_type.IsSubclassOf(typeof(SavedConfiguration)))
                {
                    // Nested text is escaped so its own '|' separators do not split the outer
                    // line.
                    if (property_value != null) { result.Append(Escape(((SavedConfiguration)property_value).ToInvariantString())); }
                }
                else if (property_type.IsEnum) { result.Append(property_value.ToString()); }
                else { throw new Exception(); }
                result.Append("|");
            }
            // Drops the '|' that follows the last value.
            result.Length = result.Length - 1;
            return result.ToString();
        }

        protected static T Parse<T>(string str) where T : SavedConfiguration
        {
            // This typed overload lets a subclass expose a Parse that returns its own type.
            return (T)Parse(typeof(T), str);
        }
        private static SavedConfiguration Parse(Type type, string str)
        {
            ConfigurationVersionAttribute[] version_attribute = (ConfigurationVersionAttribute[])type.GetCustomAttributes(typeof(ConfigurationVersionAttribute), false);
            if (version_attribute.Length == 0) { throw new Exception("Type \"" + type.FullName + "\" doesn't have a [ConfigurationVersion] attribute"); }

            // The text before the first ';' is the version; input without a ';' is rejected as
            // malformed.
            int version_separator = str.IndexOf(';');
            if (version_separator == -1) { throw new FormatException(); }
            int version = int.Parse(str.Substring(0, version_separator), CultureInfo.InvariantCulture);

            // A version outside the range the type accepts throws its own exception type, separate
            // from FormatException.
            if (version < version_attribute[0].EarliestVersion) { throw new ConfigurationTooOldException(); }
            if (version > version_attribute[0].CurrentVersion) { throw new ConfigurationTooNewException(); }
            // Splitting on a raw '|' works because escaping turned every '|' inside a value into
            // "^p".
            string[] values = str.Substring(version_separator + 1).Split('|');

            // An older string is read with the property set of its own version, so it can hold
            // fewer values than the current layout.
            IList<PropertyInfo> properties = GetPropertiesList(type, version);
            // A count mismatch means the text does not fit that version's property layout.
            if (values.Length != properties.Count) { throw new FormatException(); }

            object[] fields = new object[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                Type property_type = properties[i].PropertyType;
                object value = null;
                // Bools are written as "t" or "f"; on reading, any text other than "t" gives
                // false. Enums are stored by name.
                if (property_type == typeof(string)) { value = Unescape(values[i]); }
                else if (property_type == typeof(int)) { value = int.Parse(values[i], CultureInfo.InvariantCulture); }
                else if (property_type == typeof(double)) { value = double.Parse(values[i], CultureInfo.InvariantCulture); }
                else if (property_type == typeof(bool)) { value = (values[i] == "t"); }
                else if (property_type == typeof(DateTime)) { value = DateTime.ParseExact(Unescape(values[i]), "o", CultureInfo.InvariantCulture); }
                else if (property_type == typeof(DateTime?))
                {
                    if (values[i].Length != 0) { value = DateTime.ParseExact(Unescape(values[i]), "o", CultureInfo.InvariantCulture); }
                }
                else if (property_type.IsSubclassOf(typeof(SavedConfiguration)))
                {
                    // A nested configuration is unescaped first, then parsed with its own type and
                    // version check.
                    if (values[i].Length != 0) { value = Parse(property_type, Unescape(values[i])); }
                }
                else if (property_type.IsEnum) { value = Enum.Parse(property_type, values[i]); }
                else { throw new Exception(); }
                fields[i] = value;
            }

            // The first constructor whose parameter types equal the property types in order is
            // invoked with the converted values; a parameterless constructor is only remembered as
            // a fallback. A string carrying four doubles and a string selects
            // MainWindowConfiguration's constructor that takes four doubles and a grouping string.
            ConstructorInfo[] constructors = type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            ConstructorInfo default_constructor = null;
            foreach (ConstructorInfo constructor in constructors)
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                // Any constructor with parameters whose count differs from the property count is
                // skipped.
                if (parameters.Length == 0) { default_constructor = constructor; }
                else if (parameters.Length == properties.Count)
                {
                    bool matches = true;
                    for (int i = 0; i < properties.Count; i++)
                    {
                        if (properties[i].PropertyType != parameters[i].ParameterType)
                        {
                            matches = false;
                            break;
                        }
                    }
                    if (matches)
                    {
                        return (SavedConfiguration)constructor.Invoke(fields);
                    }
                }
            }

            // Without a matching or parameterless constructor, the error lists every property's
            // type and name, which is the signature that would match.
            if (default_constructor == null)
            {
                StringBuilder properties_text = new StringBuilder();
                foreach (PropertyInfo property in properties)
                {
                    properties_text.Append(property.PropertyType.Name + " " + property.Name + ", ");
                }
                // Trims the final ", ".
                if (properties_text.Length > 2) { properties_text.Length = properties_text.Length - 2; }
                throw new Exception("Type \"" + type.FullName + "\" doesn't have a constructor that takes all the configuration properties or a default constructor\n" +
                    "all properties are: (" + properties_text.ToString() + ")"
                    );
            }
            SavedConfiguration result = (SavedConfiguration)default_constructor.Invoke(new object[] { });
            for (int i = 0; i < properties.Count; i++)
            {
                // A read-only property can be filled only through a matching constructor, so this
                // fallback cannot set it.
                if (!properties[i].CanWrite)
                {
                    throw new Exception("Type \"" + type.FullName + "\" property \"" + properties[i].Name + "\" is read only, did you forget to add a constructor that takes all the configuration properties?");
                }
                properties[i].SetValue(result, fields[i], null);
            }
            return result;
        }


        /// <summary>
        /// '^' is doubled first so that the "^p" written for '|' stays unambiguous: "a|b^c" becomes
        /// "a^pb^^c".
        /// </summary>
        private static string Escape(string src) { return src.Replace("^", "^^").Replace("|", "^p"); }
        /// <summary>
        /// Each '^' is read together with the character after it: "^p" becomes '|' and "^x" becomes
        /// x, so "a^pb^^c" returns to "a|b^c".
        /// </summary>
        private static string Unescape(string src) { return System.Text.RegularExpressions.Regex.Replace(src, @"\^(.)", m => m.Groups[1].Value == "p" ? "|" : m.Groups[1].Value); }
    }

    /// <summary>
    /// Window bounds stored as four doubles taken from the window. The fields are readonly, so
    /// parsing relies on the four-double constructor.
    /// </summary>
    [ConfigurationVersion(0, 0)]
    class WindowSizeAndPosition : SavedConfiguration
    {
        readonly double _left;
        readonly double _top;
        readonly double _width;
        readonly double _height;

        protected WindowSizeAndPosition(double left, double top, double width, double height)
        {
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }
        public WindowSizeAndPosition(Window wnd)
        {
            // RestoreBounds gives the normal-state bounds even while the window is maximized or
            // minimized.
            Rect bounds = wnd.RestoreBounds;
            _left = bounds.Left;
            _top = bounds.Top;
            _width = bounds.Width;
            _height = bounds.Height;
        }

        public virtual void Apply(Window wnd)
        {
            // The saved rectangle is truncated to whole pixels and placed using the screen that
            // Screen.FromRectangle returns for it.
            Screen scr = Screen.FromRectangle(new Rectangle((int)_left, (int)_top, (int)_width, (int)_height));
            Rectangle area = scr.WorkingArea; 

            // The size is capped to the working area but not below the window's minimum, and the
            // position is then clamped inside the area. In a 1920-wide area starting at 0, a
            // 400-wide window saved at left 1800 moves to left 1520.
            double useWidth = Math.Max(Math.Min(_width, area.Width), wnd.MinWidth);
            double useHeight = Math.Max(Math.Min(_height, area.Height), wnd.MinHeight);
            
            double left = Math.Max(Math.Min(_left, area.Right - useWidth), area.Left);
            double top = Math.Max(Math.Min(_top, area.Bottom - useHeight), area.Top);

            // If clamping could not make the window fit, for example because the size exceeds its
            // maximum or its minimum is larger than the area, the window is left as it is.
            if (useWidth > wnd.MaxWidth ||
                useHeight > wnd.MaxHeight ||
                top < area.Top ||
                top > area.Bottom ||
                left < area.Left ||
                left > area.Right ||
                top + useHeight > area.Bottom ||
                left + useWidth > area.Right
                )
            { return; }
            // The applied width is two vertical resize-border widths narrower and shifted right by
            // one border width. If MinWidth exceeds that narrower width, it is cleared while the
            // size is set and restored afterwards.
            double minWidth = 0.0;
            if (wnd.MinWidth > (useWidth - SystemParameters.ResizeFrameVerticalBorderWidth * 2))
            { minWidth = wnd.MinWidth; wnd.MinWidth = 0; }
            wnd.Width = useWidth - SystemParameters.ResizeFrameVerticalBorderWidth * 2; 
            wnd.Height = useHeight; 
            wnd.Left = left + SystemParameters.ResizeFrameVerticalBorderWidth; 
            wnd.Top = top;
            if (minWidth != 0) { wnd.MinWidth = minWidth; }
        }

        /// <summary>
        /// These getters supply the stored values. Because no setters exist, Parse must fill the
        /// object through the four-double constructor.
        /// </summary>
        [ConfigurationProperty(0, 0, -1)]
        public double Left
        {
            get { return _left; }
        }
        [ConfigurationProperty(1, 0, -1)]
        public double Top
        {
            get { return _top; }
        }
        [ConfigurationProperty(2, 0, -1)]
        public double Width
        {
            get { return _width; }
        }
        [ConfigurationProperty(3, 0, -1)]
        public double Height
        {
            get { return _height; }
        }

        /// <summary>
        /// Returns the result of the shared reflective parse, typed as this class.
        /// </summary>
        public static WindowSizeAndPosition Parse(string str)
        {
            return Parse<WindowSizeAndPosition>(str);
        }
    }

    /// <summary>
    /// Adds main-window view state: the grouping field, the zoom and the open groups. Each
    /// protected constructor matches the property set of an older format, so strings written before
    /// a property existed still parse, and any missing value takes its field default.
    /// </summary>
    [ConfigurationVersion(3, 0)]
    class MainWindowConfiguration : WindowSizeAndPosition
    {
        public MainWindowConfiguration(Window1 wnd)
            : base(wnd)
        {
            // Captures the view state from the live window alongside the bounds taken by the base
            // constructor.
            this._grouping = wnd.CurrentGroupingField;
            this._zoom = wnd.ZoomScale;
            this._openGroups = wnd.OpenGroups;
        }
        protected MainWindowConfiguration(double left, double top, double width, double height)
            : base(left, top, width, height)
        {
            // Formats without a grouping get an empty grouping rather than null; zoom and open
            // groups keep their field defaults.
            this._grouping = "";
        }
        protected MainWindowConfiguration(double left, double top, double width, double height, string grouping)
            : base(left, top, width, height)
        {
            this._grouping = grouping;
        }
        protected MainWindowConfiguration(double left, double top, double width, double height, string grouping, double zoom)
            : base(left, top, width, height)
        {
            this._grouping = grouping;
            this._zoom = zoom;
        }
        protected MainWindowConfiguration(double left, double top, double width, double height, string grouping, double zoom, string openGroups)
            : base(left, top, width, height)
        {
            this._grouping = grouping;
            this._zoom = zoom;
            this._openGroups = openGroups;
        }
        public override void Apply(Window wnd)
        {
            // Bounds are applied first. base.Apply can return early without moving the window, yet
            // the view state below is still applied. The cast throws for any window that is not a
            // Window1.
            base.Apply(wnd);
            ((Window1)wnd).CurrentGroupingField = this._grouping;
            ((Window1)wnd).ZoomScale = _zoom;
            ((Window1)wnd).OpenGroups = this._openGroups;
        }

        readonly string _grouping;
        [ConfigurationProperty(4, 1, -1)]
        public string Grouping
        {
            get { return _grouping; }
        }
        
        /// <summary>
        /// Field initializers run for every constructor, so a format without zoom or open groups
        /// restores as 1.0 and an empty string.
        /// </summary>
        readonly double _zoom = 1.0;
        [ConfigurationProperty(5, 2, -1)]
        public double Zoom
        {
            get { return _zoom; }
        }

        readonly string _openGroups = string.Empty;
        [ConfigurationProperty(6, 3, -1)]
        public string OpenGroups
        {
            get { return _openGroups; }
        }
        

        /// <summary>
        /// `new` hides the base Parse so this call returns a MainWindowConfiguration and uses its
        /// own attributes and constructors.
        /// </summary>
        public static new MainWindowConfiguration Parse(string str)
        {
            return Parse<MainWindowConfiguration>(str);
        }
    }
}
