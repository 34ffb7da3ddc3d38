/*
 * Declares a read-only flag that reports whether the object counts as deleted.
 */
namespace LorriNo.Core.DataAccess
{
    public interface ICustomIsDeleted
    {
        bool IsDeleted { get; }
    }
}
