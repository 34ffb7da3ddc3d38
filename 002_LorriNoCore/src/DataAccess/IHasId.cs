/*
 * Declares a read-only integer database id for objects that expose one.
 */
namespace LorriNo.Core.DataAccess
{
    public interface IHasId
    {
        int DbId
        {
            get;
        }
    }
}
