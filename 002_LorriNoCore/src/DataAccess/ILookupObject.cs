/*
 * Declares a lookup entry that has a database id, a display name and an inactive flag.
 */
namespace LorriNo.Core.DataAccess
{
    public interface ILookupObject : IHasId
    {
        string Name { get; }
        bool Inactive { get; }
    }
}
