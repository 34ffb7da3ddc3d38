/*
 * Provides a placeholder report with fixed name and description text that accepts any parameters,
 * produces an empty list of groups and reports IgnoreMe as true.
 */
using System.Collections.Generic;

namespace MultiTimer.Reports
{
	internal class EmptyReport : ReportBase
	{
		public EmptyReport(IReportSupport reportSupport)
			: base(reportSupport)
		{
		}

		#region IReport Members

		public override string ReportName
		{
			get { return "Report Name"; }
		}

		public override string Description
		{
			get { return "Report Description"; }
		}

		/// <summary>
		/// Always passes and sets errorMessage to null.
		/// </summary>
		public override bool ValidateParameters(ReportParameters param, out string errorMessage)
		{
			errorMessage = null;
			return true;
		}

		public override IEnumerable<IReportGroup> PrepareData(ReportParameters param)
		{
			return new List<IReportGroup>();
		}

		public override bool IgnoreMe
		{
			get { return true; }
		}

		#endregion
	}
}
