/*
 * The same timesheet as ReportMonthlyTimesheet, with " With Full Comments" appended to its
 * ReportName.
 */
namespace MultiTimer.Reports
{
	using System.Xml.Serialization;

	public class ReportMonthlyTimesheetWithFullComments : ReportMonthlyTimesheet, IReport
	{
		protected ReportMonthlyTimesheetWithFullComments(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
		}

		public override string ReportName
		{
			get { return base.ReportName + " With Full Comments"; }
		}
	}
}
