/*
 * Declares a single check that reports whether the object is in use.
 */
namespace LorriNo.Core.DataAccess
{
    public interface ISupportIsInUse
    {
        bool IsInUse();
    }
}
