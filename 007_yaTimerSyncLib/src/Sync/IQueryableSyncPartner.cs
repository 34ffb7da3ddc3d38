/*
 * A partner that can also fetch items of one type by sync id.
 */
namespace yaTimerSyncLib.Sync
{
    public interface IQueryableSyncPartner : ISynchronizationPartner
    {
        ItemQueryResult QueryBySyncId(string type, string[] syncIds);               
    }
}
