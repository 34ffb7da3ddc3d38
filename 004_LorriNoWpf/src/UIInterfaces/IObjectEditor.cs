namespace LorriNo.Wpf.UIInterfaces
{
    /// <summary>
    /// The editor of objects of type T, as the container finds it.
    /// </summary>
    public interface IObjectEditor<T> : IObjectEditorBase
    {
    }
}
