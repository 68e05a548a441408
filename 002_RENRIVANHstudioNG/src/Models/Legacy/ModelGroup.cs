using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;
using System;
using System.Threading.Tasks;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// The group ID keys every database query made here. ID, Name and CreateDateTime are set by the
    /// caller.
    /// </summary>
    public class ModelGroup : ModelWorkspaceObject
    {
        public event Action Updated;

        public int ID { get; set; }
        public string Name { get; set; }
        public DateTime CreateDateTime { get; set; }

        public ModelProject Project { get; private set; }

        public ModelGroup(ModelProject project)
        {
            Project = project;
        }

        public System.Collections.Generic.List<ModelFrame> GetFrames()
        {
            // This queries the database on every call; the list is not cached.
            return DatabaseLister.GetFrames(this.InList());
        }

        public int GetFrameCount()
        {
            // The count is taken in the database by ID, without loading the frames.
            return Database.GetNumberOfFramesInGroup(ID);
        }

        /// <summary>
        /// Renames the group both from database and memory, and updates consquences on the image paths.
        /// Returns Errors.NoError if success.
        /// </summary>
        public ModelDatabaseLister.Errors Rename(string newName)
        {
            return DatabaseLister.RenameGroup(this, newName);
        }

        /// <summary>
        /// Adds a new frame object and saves load info to the database. 
        /// Also creates a physical location for the frame image data in the database.
        /// If the operation fails, this function returns null.
        /// </summary>
        public ModelFrame CreateNewFrame(DateTime date, string description, Guid take, int collection, string vesselName,
            int wellID, double xPos, double yPos, double zPos, int wellPositionIndex, ProductCodes product, int serial, int stageSerial)
        {
            return DatabaseLister.CreateNewFrame(this, date, description, take, collection, vesselName,
                wellID, xPos, yPos, zPos, wellPositionIndex, product, serial, stageSerial);
        }

        public async Task DeleteAsync(System.Threading.CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            await DatabaseLister.DeleteInDatabaseAsync(null, this.InList(), null, cancel, progress);
        }

        internal void NotifyUpdated()
        {
            // Updated is raised synchronously on the caller's thread, unlike ModelFrame
            // notifications, which go through the dispatcher.
            Updated?.Invoke();
        }
    }
}
