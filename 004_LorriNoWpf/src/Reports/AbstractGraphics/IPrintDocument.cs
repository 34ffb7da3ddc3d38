namespace LorriNo.Wpf.Reports.AbstractGraphics
{
    /// <summary>
    /// A document that receives a report page by page.
    /// </summary>
    public interface IPrintDocument
    {
        IDrawingContext OpenPage();
        void Finished();
        void Canceled();
    }
}
