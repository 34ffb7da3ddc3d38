/*
 * Declares the page-level drawing calls that report rendering makes. Pages can go to any target
 * that implements them.
 */
using System.Windows;
using System.Windows.Media;

namespace LorriNo.Wpf.Reports.AbstractGraphics
{
    /// <summary>
    /// The drawing calls report components make on one page; Close ends the page.
    /// </summary>
    public interface IDrawingContext
    {
        void DrawRectangle(Brush brush, Pen pen, Rect rectangle);
        void DrawRoundedRectangle(Brush brush, Pen pen, Rect rectangle, double radiusX, double radiusY);
        void DrawEllipse(Brush brush, Pen pen, Point center, double radiusX, double radiusY);
        void DrawLine(Pen pen, Point point0, Point point1);
        void DrawGeometry(Brush brush, Pen pen, Geometry geometry);
        void DrawText(FormattedText formattedText, Point origin);
        void DrawImage(ImageSource imageSource, Rect rectangle);
        void DrawDrawing(Drawing drawing);
        void PushClip(Geometry clipGeometry);
        /// <summary>
        /// ReportGenerator's preview pushes a TranslateTransform by the left and top margins right
        /// after opening a page, so components draw in printable-area coordinates starting at
        /// (0,0).
        /// </summary>
        void PushTransform(Transform transform);
        void Pop();
        void Close();
    }
}
