using System.Windows;
using LorriNo.Wpf.Reports.Renderer;

namespace LorriNo.Wpf.Reports
{
    /// <summary>
    /// A report ready to render, as the printing controller sees it.
    /// </summary>
    public interface IRendererSource
    {
        Size PageSize { get; set; }
        ReportRenderer GetRenderer();
        ReportDataRenderer GetDataRenderer();
    }
}
