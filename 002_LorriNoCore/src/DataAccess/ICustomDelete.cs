/*
 * Declares a delete operation on top of the IsDeleted query it inherits.
 */
namespace LorriNo.Core.DataAccess
{
    public interface ICustomDelete : ICustomIsDeleted
    {
        void Delete();
    }
}
