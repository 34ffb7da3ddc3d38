/*
 * Declares a pair of operations that turn an object into a string and back again.
 */
namespace LorriNo.Core.Sync
{
    public interface ISyncSerializer
    {
        string Serialize(object src);
        object Deserialize(string str);
    }
}
