/*
 * Keeps the last page drawing passed to ClosePage so that a single rendered page can be read back.
 */
using System.Windows.Media;

namespace LorriNo.Wpf.Reports.WpfGraphics
{
    class SimpleDrawingTarget : IDrawingTarget
    {
        public Drawing Drawing { get; private set; }

        void IDrawingTarget.ClosePage(Drawing drawing)
        {
            Drawing = drawing;
        }
    }
}
