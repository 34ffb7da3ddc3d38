/*
 * Resolves '$' binding expressions against a data context. ExpandBindingString scans text with a
 * three-state machine and replaces each embedded name with the string form of its resolved value.
 * ExpandBindingList strips the markers and returns the resolved object itself. Name resolution
 * recurses: a '*' prefix expands the resolved value again as a template, a ':' prefix starts from
 * a named object in the root namespace, dots walk properties, and brackets index into lists with
 * an expanded index. Properties are read through ICustomTypeDescriptor when the object provides
 * it, otherwise through reflection by exact name.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using LorriNo.Wpf.Reports.Globalization;
using LorriNo.Wpf.Reports.Markup;

namespace LorriNo.Wpf.Reports.DataAccess
{
    public class ExpandBindingData
    {
        private INamespace _rootNamespace;

        public ExpandBindingData(INamespace rootNamespace)
        {
            _rootNamespace = rootNamespace;
        }
        public object ExpandBindingList(object dataContext, string value)
        {
            // Drops the leading marker and an optional trailing ';'. "$Name;" and "$Name" both
            // give "Name". The result is the raw object, not a string.
            String dataName = value.Substring(1, value.Length - ((value[value.Length - 1] == ';') ? 2 : 1));
            return GetDataItem(dataContext, dataName);
        }
        public string ExpandBindingString(object dataContext, string value, bool forParsing)
        {
            string finalString = string.Empty;
            string dataName = string.Empty;

            // State 0 copies literal text, 1 has just seen '$', and 2 is collecting a name.
            int state = 0;
            foreach (Char c in value)
            {
                switch (state)
                {
                    case 0:
                        if (c == '$')
                        {
                            state = 1;
                        }
                        else
                        {
                            finalString += c;
                        }
                        break;
                    case 1:
                        // A second '$' right after the first returns to literal mode without
                        // emitting either character, so "a$$b" becomes "ab".
                        if (c == '$')
                        {
                            state = 0;
                        }
                        else
                        {
                            dataName += c;
                            state = 2;
                        }
                        break;
                    case 2:
                        if (c == ';')
                        {

                            finalString += GetDataItemString(dataContext, dataName, forParsing);
                            dataName = string.Empty;
                            state = 0;

                        }
                        else if (c == ' ')
                        {
                            // A space ends the name and is kept in the output, so "$A is" keeps
                            // its gap.
                            finalString += GetDataItemString(dataContext, dataName, forParsing) + " ";
                            dataName = string.Empty;
                            state = 0;
                        }
                        else if (c == '$')
                        {
                            // A '$' ends one name and starts the next, so "$A$B" expands both back
                            // to back.
                            finalString += GetDataItemString(dataContext, dataName, forParsing);
                            dataName = string.Empty;
                            state = 1;
                        }
                        else
                        {
                            dataName += c;
                        }
                        break;
                }
            }

            // A name still open at the end of the input is resolved without a terminator. A
            // trailing lone '$' emits nothing.
            if (dataName.Length > 0)
            {
                finalString += GetDataItemString(dataContext, dataName, forParsing);

            }
            return finalString;
        }




        private object GetDataItem(object dataContext, String dataName)
        {
            // The rest of the name is resolved to an invariant-culture string, and that string is
            // then expanded as a template with display formatting.
            if (dataName.StartsWith("*"))
            {
                return ExpandBindingString(dataContext, GetDataItemString(dataContext, dataName.Substring(1), true), false);
            }
            object seedData;
            if (dataName.StartsWith(":"))
            {
                // Needs a '.' after the object name. ":Report.Title" gives objName "Report" and
                // leaves "Title" to resolve against that object.
                var objName = dataName.Substring(1, dataName.IndexOf('.') - 1);
                seedData = _rootNamespace.GetNamedObject(objName);
                dataName = dataName.Substring(2 + objName.Length);
            }
            else
            {
                seedData = dataContext;
            }

            return GetDataItem(dataName, seedData);
        }
        private object GetDataItem(string dataName, object data)
        {
            // A null object resolves to an empty string rather than throwing.
            if (data == null)
                return String.Empty;

            // Splits at the first dot and recurses. "A.B.C" resolves A, then "B.C" on the result.
            if (dataName.Contains("."))
            {
                var marker = dataName.IndexOf('.');
                return GetDataItem(dataName.Substring(marker + 1), GetDataItem(dataName.Substring(0, marker), data));
            }
            if (dataName.Contains("["))
            {
                var startMarker = dataName.IndexOf('[');
                var endMarker = dataName.IndexOf(']');
                if (endMarker == -1)
                    throw new ReportMarkupException("[ without ] in " + dataName);
                if (endMarker < startMarker)
                    throw new ReportMarkupException("] before [ in " + dataName);

                // The part before '[' gives the list, and the bracket contents are expanded with
                // invariant formatting to produce the index.
                return GetDataItemFromList(GetDataItem(dataName.Substring(0, startMarker), data), ExpandBindingString(data, dataName.Substring(startMarker + 1, endMarker - startMarker - 1), true));
            }
            if (data is ICustomTypeDescriptor)
            {
                var properties = ((ICustomTypeDescriptor)data).GetProperties();
                // The false argument makes the descriptor lookup case-sensitive.
                var prop = properties.Find(dataName, false);
                if (prop == null)
                    throw new ReportMarkupException("Can't find property \"" + dataName + "\" on \"" + data.GetType() + "\" (via custom type descriptor)");
                return prop.GetValue(data);
            }

            var propertyInfo = GetProperty(data.GetType(), dataName);
            if (propertyInfo == null)
                throw new ReportMarkupException("Can't find property \"" + dataName + "\" on \"" + data.GetType() + "\"");
            return propertyInfo.GetValue(data, null);
            
        }
        /// <summary>
        /// Returns the first public property whose name matches exactly (case-sensitive), or null.
        /// </summary>
        private static PropertyInfo GetProperty(Type type, String propertyName)
        {
            foreach (var propertyInfo in type.GetProperties())
            {
                if (propertyInfo.Name == propertyName)
                    return propertyInfo;
            }
            return null;
        }

        private static object GetDataItemFromList(object listObj, object indexObj)
        {
            // A null list or index yields null instead of an error.
            if (listObj == null || indexObj == null)
                return null;
            var list = listObj as IList;
            if (list == null)
                throw new ReportMarkupException("\"" + listObj + "\" is not a list");
            // An int index is used directly. A string is parsed as an invariant-culture number
            // first and then as a current-culture one.
            if (indexObj is Int32)
            {
                return list[(Int32)indexObj];
            }
            if (indexObj is string)
            {
                int idxNum;
                if (!Int32.TryParse((string)indexObj, NumberStyles.Any, CultureInfo.InvariantCulture, out idxNum))
                {
                    if (!Int32.TryParse((string)indexObj, NumberStyles.Any, CultureInfo.CurrentCulture, out idxNum))
                    {
                        throw new ReportMarkupException("\"" + indexObj + "\" is not a number");
                    }
                }
                return list[idxNum];
            }
            throw new ReportMarkupException("\"" + indexObj + "\" is not a number");
        }

        private String GetDataItemString(object dataContext, string dataName, bool forParsing)
        {
            object data = GetDataItem(dataContext, dataName);
            // TimeSpan values always get display formatting, even when parsing is requested.
            if (data is TimeSpan || data is TimeSpan?)
                return ToDisplayString(data);
            if (!forParsing)
                return ToDisplayString(data);
            // Parsing output uses the invariant culture so that later numeric parsing reads it the
            // same way in any culture.
            return Convert.ToString(data, CultureInfo.InvariantCulture);
        }
        private string ToDisplayString(object value)
        {
            String str;
            // The configured global provider is tried first. If it declines, the value is
            // formatted with the current culture.
            if (ReportGlobalization.Provider.ToDisplayString(value, out str))
            {
                return str;
            }
            var provider = new CurrentCultureProvider();
            provider.ToDisplayString(value, out str);
            return str;
        }
    }
}
