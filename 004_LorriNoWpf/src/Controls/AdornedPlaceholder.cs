using System.Windows;

namespace LorriNo.Wpf.Controls
{
    /// <summary>
    /// Marks, inside a ControlAdorner's template, where the adorned element lies; it measures to
    /// the adorned element's size.
    /// </summary>
    public class AdornedPlaceholder : FrameworkElement
    {
        public UIElement AdornedElement { get; set; }

        protected override Size MeasureOverride(Size constraint)
        {
            return AdornedElement == null ? new Size() : AdornedElement.RenderSize;
        }
    }
}
