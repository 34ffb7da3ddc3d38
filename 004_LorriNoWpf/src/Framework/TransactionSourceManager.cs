namespace LorriNo.Wpf.Framework
{
    public interface ITransactionSource
    {
        void Rollback();
    }

    /// <summary>
    /// Holds the transaction source that ITransactional screens roll back on cancel.
    /// </summary>
    public static class TransactionSourceManager
    {
        public static ITransactionSource TransactionSource { get; set; }
    }
}
