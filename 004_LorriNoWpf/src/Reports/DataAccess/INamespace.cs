namespace LorriNo.Wpf.Reports.DataAccess
{
    /// <summary>
    /// Named objects that binding expressions reach as ":Name.Path".
    /// </summary>
    public interface INamespace
    {
        object GetNamedObject(string name);
    }
}
