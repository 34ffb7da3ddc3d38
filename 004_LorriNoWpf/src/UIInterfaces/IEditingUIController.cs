using System.Windows;

namespace LorriNo.Wpf.UIInterfaces
{
    public interface IEditingUIController
    {
        /// <summary>
        /// Opens the object's editor; true when the object was saved.
        /// </summary>
        bool EditObject(Window owner, object obj);
    }
}
