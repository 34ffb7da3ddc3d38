using System.Windows;

namespace LorriNo.Wpf.Controls
{
    /// <summary>
    /// Marks, inside a ControlAdorner's template, where the adorned element lies.
    /// </summary>
    public class AdornedPlaceholder : FrameworkElement
    {
    }
}
