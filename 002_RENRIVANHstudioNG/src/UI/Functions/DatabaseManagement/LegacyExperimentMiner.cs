using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Models.Vessel;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.Versioning
{
    /// <summary>
    /// Finds experiments in a database that are not registered in it: projects of older program
    /// versions, and experiments whose registration was lost. An experiment file that is still
    /// there is read; otherwise the experiment is built from the project's frames.
    /// </summary>
    public class LegacyExperimentMiner : IDisposable
    {
        private readonly ImageDB mDatabase;
        private int mHandle = -1;

        public LegacyExperimentMiner(ImageDB database)
        {
            mDatabase = database;
        }

        public void Dispose()
        {
            if (mHandle != -1)
            {
                mDatabase.Close(mHandle);
                mHandle = -1;
            }
        }

        /// <summary>
        /// One experiment per project that holds frames and whose experiment is not among
        /// existingExperiments. A project without an experiment GUID gets one here, so a later
        /// search finds the same experiment again.
        /// </summary>
        public List<Experiment> BuildExperiments(IEnumerable<Guid> existingExperiments, CancellationToken cancel)
        {
            if (mHandle == -1)
            {
                mHandle = mDatabase.Open(true);
            }
            var existing = new HashSet<Guid>(existingExperiments);
            var lister = ModelDatabaseLister.ListerForDatabase(mDatabase);
            var experiments = new List<Experiment>();
            foreach (var project in lister.GetProjects())
            {
                cancel.ThrowIfCancellationRequested();
                if (project.ExperimentGuid != Guid.Empty && existing.Contains(project.ExperimentGuid))
                {
                    continue;
                }
                var frames = lister.GetFrames(lister.GetGroups(new[] { project }));
                if (!frames.Any())
                {
                    continue;
                }
                if (project.ExperimentGuid == Guid.Empty)
                {
                    project.SetExperimentGuid(Guid.NewGuid());
                }
                experiments.Add(BuildExperiment(project, frames));
            }
            return experiments;
        }

        private Experiment BuildExperiment(ModelProject project, List<ModelFrame> frames)
        {
            var experiment = new Experiment(project.ExperimentGuid, ModelDatabaseLister.Context);
            experiment.Storage.SetDatabase(mDatabase);
            if (File.Exists(experiment.Storage.FilePath))
            {
                try
                {
                    experiment.Storage.Load();
                    return experiment;
                }
                catch (Exception e)
                {
                    Console.WriteLine("LegacyExperimentMiner: Could not read " + experiment.Storage.FilePath + ": " + e.Message);
                }
            }

            experiment.Title = project.Name;
            experiment.Date = project.CreateDateTime;
            experiment.AssayType = Models.Assay.AssayType.GeneralCapture;
            var vesselName = frames.Select(f => f.VesselName).FirstOrDefault(n => !string.IsNullOrEmpty(n));
            experiment.Vessel = Vessels.Instance.Configurations.FirstOrDefault(c => c.Name == vesselName);

            // One capture position per well and position index; frames of a position are
            // numbered by capture time when they carry no timepoint.
            int id = 1;
            foreach (var group in frames.GroupBy(f => (f.WellID, f.WellPositionIndex)).OrderBy(g => g.Key.WellID).ThenBy(g => g.Key.WellPositionIndex))
            {
                var position = new FramePosition(id++, group.Key.WellID, group.Key.WellPositionIndex, 0, 0) { Experiment = experiment };
                experiment.Data.Positions.Add(position);
                int timeIndex = 1;
                foreach (var frame in group.OrderBy(f => f.CreateDateTime))
                {
                    experiment.Storage.AddFrame(frame, frame.TimePoint > 0 ? frame.TimePoint : timeIndex, position);
                    timeIndex++;
                }
            }

            var captureTimes = frames.Select(f => f.CreateDateTime).ToList();
            experiment.CaptureSummary.FirstFrameCapturedAt = captureTimes.Min();
            experiment.CaptureSummary.LastFrameCapturedAt = captureTimes.Max();
            experiment.CaptureSummary.LastCaptureStatus = Experiment.CaptureStatuses.FullyCompleted;
            return experiment;
        }
    }
}
