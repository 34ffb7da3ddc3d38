/*
 * Declares the modal list-editor call, which takes the owning window.
 */
using System.Windows;

namespace LorriNo.Wpf.UIInterfaces
{
    public interface IListEditorBase
    {
        bool ShowDialog(Window owner);
    }
}
