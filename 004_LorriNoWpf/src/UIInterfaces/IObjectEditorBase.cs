using System.Windows;

namespace LorriNo.Wpf.UIInterfaces
{
    /// <summary>
    /// An edit dialog. With no EditedObject it creates a new object from CreationParameter;
    /// ShowDialog returns true only after a save.
    /// </summary>
    public interface IObjectEditorBase
    {
        object CreationParameter { get; set; }
        object EditedObject { get; set; }
        bool ShowDialog(Window owner);
    }
}
