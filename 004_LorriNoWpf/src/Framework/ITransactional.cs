namespace LorriNo.Wpf.Framework
{
    /// <summary>
    /// Marks a screen whose cancel rolls back the current transaction.
    /// </summary>
    public interface ITransactional
    {
    }
}
