using System;
using System.Linq;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Restores the database's record of an experiment whose file and frames are still there, e.g.
    /// after the database lost its list of experiments: the experiment is registered again and its
    /// frames' project is linked to it.
    /// </summary>
    class MissingDatabaseDataRepairer : DatabaseRepairer
    {
        /// <summary>
        /// The frames listed in the experiment file.
        /// </summary>
        public int FramesCount { get; private set; }

        /// <summary>
        /// Valid when the database is online, the experiment file can be read and every frame it lists
        /// is in the database.
        /// </summary>
        public override bool Validate(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var progressGenerator = new ProgressGenerator(progress);
            bool success = false;
            try
            {
                Database = new ImageDB(DatabaseFolderPath);
                mRepairDatabaseHandle = Database.Open(true);
                cancel.ThrowIfCancellationRequested();

                progressGenerator.Report(2, "Load frame data");
                CanRepair = false;
                FramesCount = 0;
                if (Database.IsOnline && LoadExperimentData() && mExperimentStorage != null)
                {
                    var frames = mExperimentStorage.FrameList.ToList();
                    FramesCount = frames.Count;
                    progressGenerator.PrepareTicks(Math.Max(1, frames.Count), 100);
                    int found = 0;
                    foreach (var frame in frames)
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (Database.GetFrame(frame.GUID) != null)
                        {
                            found++;
                        }
                        progressGenerator.Tick();
                    }
                    success = FramesCount > 0 && found == FramesCount;
                    CanRepair = success;
                }
            }
            finally
            {
                progressGenerator.Report(100);
                NotifyPropertyChanged(nameof(FramesCount));
            }
            return success;
        }

        public override bool Repair(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var progressGenerator = new ProgressGenerator(progress);
            try
            {
                cancel.ThrowIfCancellationRequested();
                progressGenerator.Report(10, "Restore database data");

                var frames = cge.GetFrames(mExperimentStorage.FrameList.Select(f => f.GUID), cancel, null).Where(f => f != null).ToList();
                foreach (var project in frames.Select(f => f.Group?.Project).Where(p => p != null).GroupBy(p => p.ID).Select(g => g.First()))
                {
                    if (project.ExperimentGuid != mExperiment.GUID)
                    {
                        project.SetExperimentGuid(mExperiment.GUID);
                    }
                }
                cge.RegisterNewExperiment(mExperiment);
                return Database.GetRegisteredExperiments().Contains(mExperiment.GUID);
            }
            catch (Exception ex)
            {
                Console.WriteLine("The database data could not be restored. " + ex.Message);
                return false;
            }
            finally
            {
                progressGenerator.Report(100);
            }
        }
    }
}
