namespace LorriNo.Wpf.Reports
{
    /// <summary>
    /// Shows how far rendering got; ReportProgress returns false to cancel.
    /// </summary>
    public interface IRenderProgress
    {
        bool ReportProgress(double percent);
        void Finished(bool dialogResult);
        bool CancelFlag { get; }
        void FinishedWithError(bool dialogResult, string errorMessage);
    }
}
