namespace LorriNo.Core.Sync
{
    /// <summary>
    /// How a property takes part in sync.
    /// </summary>
    public enum SyncRole { Property, SyncId, UpdaterInstance, UpdaterVersion, OutOnly, LocalForeignKey, LocalPrimaryKey, Reference,
        Value = Property, Secret = OutOnly, UpdateInstance = UpdaterInstance, UpdateVersion = UpdaterVersion,
        HardLink = LocalForeignKey, PrimaryKey = LocalPrimaryKey, ForeignKey = Reference, Id = LocalPrimaryKey }
}
