/*
 * Lists the roles SyncNameAttribute.Role can assign; Property comes first and is the default.
 */
namespace LorriNo.Core.Sync
{
    public enum SyncRole { Property, SyncId, UpdaterInstance, UpdaterVersion, OutOnly, LocalForeignKey, LocalPrimaryKey, Reference }
}
