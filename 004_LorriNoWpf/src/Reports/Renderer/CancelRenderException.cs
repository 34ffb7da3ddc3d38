using System;

namespace LorriNo.Wpf.Reports.Renderer
{
    /// <summary>
    /// Thrown when the progress sink asks to cancel; the generator stops the report.
    /// </summary>
    public class CancelRenderException : Exception
    {
    }
}
