/*
 * Writes rows as tab-separated UTF-16 text (Encoding.Unicode) under the Excel CSV name and the CSV
 * extension. Open creates the writer and Close disposes it, so writes are valid only between the
 * two. Fields are never quoted: tabs and line breaks inside them become spaces.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace LorriNo.Wpf.Reports.DataExport
{
    public class ExcelCsvDataExport:IReportDataExport
    {
        public string FileName { get; set; }
        public String Name
        {
            get { return "Excel CSV"; }
        }
        public String Extention
        {
            get { return "CSV"; }
        }

        public int Priority
        {
            get { return 3; }
        }

        public void Open()
        {
            writer = new StreamWriter(FileName, false, Encoding.Unicode);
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
                line.Append("\t");
            }
            // Drops the final tab. An empty array makes Length −1, which throws.
            line.Length--;
            writer.WriteLine(line);
        }
        String EscapeCsvString(string dataStr)
        {
            // "a\tb\r\n" becomes "a b  ", so each row stays on one line with its column count
            // intact.
            return dataStr.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); 
        }
        public void Close()
        {
            writer.Close();
            writer.Dispose();
            writer = null;
        }
        TextWriter writer;
    }
}
