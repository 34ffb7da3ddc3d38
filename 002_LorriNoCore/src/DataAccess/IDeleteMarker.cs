/*
 * Declares a record with a sync id, type name, deleter and numeric version.
 */
namespace LorriNo.Core.DataAccess
{
    public interface IDeleteMarker
    {
        string SyncId { get; set; }
        string Type { get; set; }
        string Deleter { get; set; }
        long Version { get; set; }
    }
}
