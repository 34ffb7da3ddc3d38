namespace LorriNo.Wpf.UIInterfaces
{
    /// <summary>
    /// The window that edits the list of all objects of type T.
    /// </summary>
    public interface IListEditor<T> : IListEditorBase
    {
    }
}
