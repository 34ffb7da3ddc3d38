/*
 * Groups tasks by their NotBillable flag so the inherited super-task report yields two buckets,
 * Billable and Not-Billable.
 */
namespace MultiTimer.Reports
{
  public class ReportBillingBreakdown : SuperTaskReport, IReport
  {
    public ReportBillingBreakdown (Repository repository, IReportSupport reportSupport)
      : base (repository, reportSupport)
    {
      _getGroupObject = delegate (TasksReport.ReportTask task) { return task.NotBillable; };
      // The boxed key is unboxed to bool before picking the label.
      _getGroupName = delegate (object notBillable) { return ((bool)notBillable) ? "Not-Billable" : "Billable"; };
    }

    public override string ReportName { get { return "Billing Breakdown"; } }
    public override string Description { get { return "Billable vs. Non-billable Time"; } }
  }
}
