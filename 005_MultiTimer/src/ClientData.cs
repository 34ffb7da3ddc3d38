using LorriNo.Core.DataAccess;
using LorriNo.Core.Sync;

namespace MultiTimer
{
    [SavedClass("ClientData")]
    public class ClientData : LookupData
    {
        public ClientData(Repository repository) : base(repository)
        {
        }

        [SavedProperty("ClientId", PrimaryKey = true)]
        [SyncName("LocalId", Role = SyncRole.LocalPrimaryKey)]
        public override int DbId
        {
            get { return base.DbId; }
            set { base.DbId = value; }
        }

        /// <summary>
        /// True while a task or a task template refers to the client.
        /// </summary>
        public override bool IsInUse()
        {
            return _repository.IsClientInUse(DbId);
        }
    }
}
