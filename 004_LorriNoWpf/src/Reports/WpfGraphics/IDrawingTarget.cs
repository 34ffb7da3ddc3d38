using System.Windows.Media;

namespace LorriNo.Wpf.Reports.WpfGraphics
{
    /// <summary>
    /// Receives each page's drawing when its drawing context closes.
    /// </summary>
    public interface IDrawingTarget
    {
        void ClosePage(Drawing drawing);
    }
}
