namespace MultiTimer.Reports
{
    /// <summary>
    /// The default settings with a trial notice under the title; reports can't be customized in
    /// the trial.
    /// </summary>
    public class TrialReportSettings : DefaultReportSettings
    {
        public override string BelowTitleText
        {
            get { return "Created with a trial version of yaTimer"; }
        }
    }
}
