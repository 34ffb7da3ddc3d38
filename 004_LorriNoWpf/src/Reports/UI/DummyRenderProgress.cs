/*
 * Implements the render progress interface with no effect: progress calls return true,
 * cancellation is never flagged, and finish notifications are ignored.
 */
namespace LorriNo.Wpf.Reports.UI
{
    internal class DummyRenderProgress : IRenderProgress
    {
        public bool ReportProgress(double p)
        {
            return true;
        }

        public void Finished(bool p)
        {
        }

        public bool CancelFlag
        {
            get { return false; }
        }
        public void FinishedWithError(bool p, string p_2)
        {
        }
    }
}
