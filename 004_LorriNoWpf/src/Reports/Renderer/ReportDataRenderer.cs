using System.Collections;
using System.Collections.Generic;
using System.Xml;
using LorriNo.Wpf.Reports.Components;
using LorriNo.Wpf.Reports.DataAccess;
using LorriNo.Wpf.Reports.DataExport;

namespace LorriNo.Wpf.Reports.Renderer
{
    /// <summary>
    /// Writes a report's data as rows, from a layout such as
    /// &lt;Data&gt;&lt;Rows Source="$Tasks;"&gt;&lt;Column Header="Task" Value="$Name;"/&gt;&lt;/Rows&gt;&lt;/Data&gt;.
    /// A Rows element repeats its content for each item of its Source list; a Column's Value is
    /// bound to the item of the Rows around it (to the report's data for a Column of Data itself),
    /// and a Rows inside a Rows writes the outer columns again on each of its lines.
    /// </summary>
    public class ReportDataRenderer
    {
        private readonly XmlElement _layout;
        private readonly Report _report;
        private readonly ExpandBindingData _binding;

        public ReportDataRenderer(XmlElement dataLayout, Report report)
        {
            _layout = dataLayout;
            _report = report;
            _binding = new ExpandBindingData(report);
        }

        /// <summary>
        /// Writes the header line and the data lines; throws CancelRenderException when the
        /// progress sink cancels.
        /// </summary>
        public void Export(IReportDataExport export, IRenderProgress progress)
        {
            List<string> headers = new List<string>();
            foreach (XmlElement column in _layout.SelectNodes("//Column"))
                headers.Add(column.GetAttribute("Header"));
            export.WriteHeaderLine(headers.ToArray());
            WriteRows(export, progress, _layout, new object[] { _report.DataContext }, new List<string>());
        }

        private void WriteRows(IReportDataExport export, IRenderProgress progress, XmlElement rows, IList items, List<string> outerCells)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (progress != null && outerCells.Count == 0 && !progress.ReportProgress(100.0 * i / items.Count))
                    throw new CancelRenderException();
                List<string> cells = new List<string>(outerCells);
                XmlElement inner = null;
                foreach (XmlNode node in rows.ChildNodes)
                {
                    XmlElement child = node as XmlElement;
                    if (child == null)
                        continue;
                    if (child.Name == "Column")
                        cells.Add(_binding.ExpandBindingString(items[i], child.GetAttribute("Value"), false));
                    else if (child.Name == "Rows")
                        inner = child;
                }
                if (inner == null)
                    export.WriteDataLine(cells.ToArray());
                else
                    WriteRows(export, progress, inner, ToList(_binding.ExpandBindingList(items[i], inner.GetAttribute("Source"))), cells);
            }
        }

        private static IList ToList(object source)
        {
            IList list = source as IList;
            if (list != null)
                return list;
            List<object> items = new List<object>();
            if (source is IEnumerable)
            {
                foreach (object item in (IEnumerable)source)
                    items.Add(item);
            }
            return items;
        }
    }
}
