/*
 * Represents one project record in the image database and forwards its operations to the shared
 * database lister and database. The experiment GUID and creation time setters save the value at
 * once and then raise Updated. The Database and DatabaseLister properties must be assigned before
 * any of these calls.
 */
using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    public class ModelProject : ModelWorkspaceObject
    {
        public event Action Updated;

        public int ID { get; set; }
        public string Name { get; set; }
        public DateTime CreateDateTime { get; set; }
        public int GroupCount { get; set; }
        public Guid ExperimentGuid { get; set; }

        #region builder

        public ModelProject()
        {
        }

        #endregion builder

        public List<ModelGroup> GetGroups()
        {
            return DatabaseLister.GetGroups(this.InList());
        }

        public ModelDatabaseLister.Errors Rename(string newName)
        {
            return DatabaseLister.RenameProject(this, newName);
        }

        /// <summary>
        /// The id of the new group is discarded; only the error code is returned.
        /// </summary>
        public ModelDatabaseLister.Errors CreateNewGroup(string name)
        {
            int newGroupId;
            return DatabaseLister.CreateNewGroup(this, name, out newGroupId);
        }

        /// <summary>
        /// Deletes the project from the database.
        /// </summary>
        /// <param name="cancel"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task DeleteAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            await DatabaseLister.DeleteInDatabaseAsync(this.InList(), null, null, cancel, progress);
        }

        /// <summary>
        /// The property is updated before saving, so it holds the new value even if the save call
        /// throws.
        /// </summary>
        public void SetExperimentGuid(Guid guid)
        {
            ExperimentGuid = guid;
            Database.SaveProjectExperimentGuid(ID, ExperimentGuid);
            NotifyUpdated();
        }

        public void SetCreateDateTime(DateTime date)
        {
            CreateDateTime = date;
            Database.SaveProjectCreateDateTime(ID, CreateDateTime);
            NotifyUpdated();
        }

        /// <summary>
        /// Updated listeners run synchronously on the calling thread.
        /// </summary>
        internal void NotifyUpdated()
        {
            // Are there updated listeners?
            if (Updated != null)
            {
                Updated();
            }
        }
    }
}
