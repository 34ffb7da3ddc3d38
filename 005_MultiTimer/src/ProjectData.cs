using LorriNo.Core.DataAccess;
using LorriNo.Core.Sync;

namespace MultiTimer
{
    [SavedClass("ProjectData")]
    public class ProjectData : LookupData
    {
        public ProjectData(Repository repository) : base(repository)
        {
        }

        [SavedProperty("ProjectId", PrimaryKey = true)]
        [SyncName("LocalId", Role = SyncRole.LocalPrimaryKey)]
        public override int DbId
        {
            get { return base.DbId; }
            set { base.DbId = value; }
        }

        /// <summary>
        /// True while a task or a task template refers to the project.
        /// </summary>
        public override bool IsInUse()
        {
            return _repository.IsProjectInUse(DbId);
        }
    }
}
