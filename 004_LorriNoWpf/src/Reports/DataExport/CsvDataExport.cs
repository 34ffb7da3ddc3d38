/*
 * Writes rows as comma-separated UTF-8 text. Open must be called before any write and Close
 * afterwards, because the writer exists only between the two. Header lines use the same format as
 * data lines.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace LorriNo.Wpf.Reports.DataExport
{
    public class CsvDataExport:IReportDataExport
    {
        public string FileName { get; set; }
        public String Name
        {
            get { return "CSV (Not Excel)"; }
        }
        public String Extention
        {
            get { return "CSV"; }
        }
        public int Priority
        {
            get { return 5; }
        }

        public void Open()
        {
            writer = new StreamWriter(FileName,false,Encoding.UTF8);
        }

        public void WriteHeaderLine(string[] headers)
        {
            WriteDataLine(headers);
        }

        public void WriteDataLine(string[] data)
        {
            StringBuilder line = new StringBuilder();
            foreach (String dataStr in data)
            {
                line.Append(EscapeCsvString(dataStr));
                line.Append(",");
            }
            // Removes the trailing comma. An empty array sets Length to −1, which throws
            // ArgumentOutOfRangeException.
            line.Length--;
            writer.WriteLine(line);
        }
        String EscapeCsvString(string dataStr)
        {
            // Embedded quotes are doubled and the field is wrapped, so a"b becomes "a""b".
            if (dataStr.Contains("\""))
            {
                return "\"" + dataStr.Replace("\"", "\"\"") + "\"";
            }
            // Fields with commas or line breaks are only wrapped in quotes.
            if (dataStr.Contains(",") || dataStr.Contains("\r") || dataStr.Contains("\n"))
            {
                return "\"" + dataStr + "\"";
            }
            return dataStr;
        }
        public void Close()
        {
            // Clearing the writer means any write before the next Open fails.
            writer.Close();
            writer.Dispose();
            writer = null;
        }
        TextWriter writer;
    }
}
