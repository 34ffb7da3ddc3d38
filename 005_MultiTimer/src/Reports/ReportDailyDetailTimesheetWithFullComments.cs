/*
 * The same timesheet as ReportDailyDetailTimesheet, with " With Full Comments" appended to its
 * ReportName.
 */
namespace MultiTimer.Reports
{
	using System.Xml.Serialization;

	public class ReportDailyDetailTimesheetWithFullComments : ReportDailyDetailTimesheet, IReport
	{
		public ReportDailyDetailTimesheetWithFullComments(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
		}

		public override string ReportName
		{
			get { return base.ReportName + " With Full Comments"; }
		}
	}
}
