using System.Collections.Generic;

namespace MultiTimer.Reports
{
    /// <summary>
    /// A report the user can pick; the report picker lists every class the container registers
    /// under it.
    /// </summary>
    public interface IReport
    {
        string ReportName { get; }
        string Description { get; }
        bool ValidateParameters(ReportParameters param, out string errorMessage);
        IEnumerable<IReportGroup> PrepareData(ReportParameters param);
        bool IgnoreMe { get; }
    }
}
