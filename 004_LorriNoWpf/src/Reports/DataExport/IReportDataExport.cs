namespace LorriNo.Wpf.Reports.DataExport
{
    /// <summary>
    /// Writes a report's data rows to a file; the lowest Priority is offered first.
    /// </summary>
    public interface IReportDataExport
    {
        string FileName { get; set; }
        string Name { get; }
        string Extention { get; }
        int Priority { get; }
        void Open();
        void WriteHeaderLine(string[] headers);
        void WriteDataLine(string[] data);
        void Close();
    }
}
