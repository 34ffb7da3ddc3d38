/*
 * Maps WPF's named brushes to their names and back. Colors fills one shared list on first use with
 * the opaque SolidColorBrush values exposed by Brushes. The Find overloads search that list by
 * color or by exact name. Parse and the static ToString build on Find, falling back to white or to
 * the color's hex text when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Media;
using System.Reflection;

namespace LorriNo.Wpf.Basic 
{
    public class ColorHelper : IComparable
    {
        /// <summary>
        /// Stays null until Colors is first read; each Find loop reads Colors.Count before indexing
        /// this field, which fills it first.
        /// </summary>
        private static IList<ColorHelper> _allColors;

        private string _name;
        private SolidColorBrush _brush;

        private ColorHelper() 
        {
        }

        private ColorHelper(string name, SolidColorBrush brush) 
        {
            _name = name;
            _brush = brush;
        }

        public static int Find(Color color) 
        {
            // Returns the first match, so where two brush names share one ARGB value, the name
            // found earlier in reflection order wins.
            for (int i = 0; i < Colors.Count; i++) 
            {
                if (_allColors[i].Brush.Color.A == color.A    
                    && _allColors[i].Brush.Color.R == color.R
                    && _allColors[i].Brush.Color.G == color.G
                    && _allColors[i].Brush.Color.B == color.B)
                    return i;
            }

            return -1;
        }

        public static int Find(SolidColorBrush brush) 
        {
            return Find(brush.Color);
        }

        public static int Find(string name) 
        {
            // The comparison is exact and case-sensitive, so "red" does not match "Red".
            for (int i = 0; i < Colors.Count; i++)
            {
                if (_allColors[i].Name == name)
                    return i;
            }

            return -1;
        }

        public static SolidColorBrush Parse(string colorName) 
        {
            int index = Find(colorName);
            if (index != -1)
                return Colors[index].Brush;

            // Unknown names yield White instead of null or an exception.
            return Default;
        }

        public static string ToString(SolidColorBrush brush)
        {
            int index = Find(brush);
            if (index != -1)
                return Colors[index].Name;

            // An unnamed color gives hex text in #AARRGGBB form, for example "#FF123456".
            return brush.Color.ToString();
        }

        public static IList<ColorHelper> Colors 
        {
            get 
            {
                if (_allColors == null) 
                {
                    _allColors = new List<ColorHelper>();

                    foreach (PropertyInfo pInfo in typeof(Brushes).GetProperties(BindingFlags.Public | BindingFlags.Static)) 
                    {
                        if (pInfo.PropertyType == typeof(SolidColorBrush)) 
                        {
                            SolidColorBrush color = (SolidColorBrush)pInfo.GetValue(null, null);

                            // Only fully opaque brushes are listed, so Find returns -1 for any
                            // color with alpha below 255.
                            if (color.Color.A == 255) 
                            {
                                _allColors.Add(new ColorHelper(pInfo.Name, color));
                            }
                        }
                    }
                }

                return _allColors;
            }
        }

        public static SolidColorBrush Default 
        {
            get { return Brushes.White; }
        }

        public string Name
        {
            get { return _name; }
        }

        public SolidColorBrush Brush
        {
            get { return _brush; }
        }

        public override string ToString()
        {
            return ToString(_brush);
        }

        #region IComparable Members

        public int CompareTo(object obj)
        {
            ColorHelper color = obj as ColorHelper;
            // Anything that is not a ColorHelper, including null, counts as smaller than this
            // instance.
            if (color == null)
                return 1;

            // Instances are ordered by brush name, not by color value.
            return Name.CompareTo(color.Name);
        }

        #endregion
    }
}
