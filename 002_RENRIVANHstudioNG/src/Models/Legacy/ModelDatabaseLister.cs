using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// Caches one model object per project, group, frame and experiment of a database, and hides
    /// items flagged for deletion until the delete has finished. Instances come only from
    /// ListerForDatabase.
    /// </summary>
    public class ModelDatabaseLister
    {
        #region Programming interface and fields

        /// <summary>
        /// A synchronization context for cross-thread calls, e.g., a window's dispatcher
        /// </summary>
        public static SynchronizationContext Context;


        /// <summary>
        /// Notices about newly added projects, groups and/or frames
        /// </summary>
        public event Action<List<int>> ProjectsAdded, GroupsAdded;


        /// <summary>
        /// Notices about deleted projects, groups and/or frames
        /// </summary>
        public event Action<List<int>> ProjectsDeleted, GroupsDeleted;
        /// <summary>
        /// Static, so it fires for frame deletions in every lister, and subscribers need no lister
        /// instance.
        /// </summary>
        public static event Action<List<(Guid FrameGuid, int FrameId)>> FramesDeletedStatic;


        /// <summary>
        /// Notices about groups and/or frames that were moved
        /// </summary>
        public event Action<List<int>> GroupsMoved;


        /// <summary>
        /// Notices about experiments that were created
        /// </summary>
        public event Action<Guid> ExperimentCreated;


        /// <summary>
        /// Notices about experiments that were deleted
        /// </summary>
        public event Action<Guid> ExperimentDeleted;


        /// <summary>
        /// Notices about frames that were added, deleted or moved
        /// </summary>
        public event Action<List<(Guid FrameGuid, int NewGroupId)>> FramesAdded, FramesDeleted;
        public event Action<List<(Guid FrameGuid, int FromGroupId, int ToGroupId)>> FramesMoved;


        /// <summary>
        /// Notices about any kind of additions or deletions (except for experiments)
        /// </summary>
        public event Action ContentChanged;

        /// <summary>
        /// Notice about deletion of the database
        /// </summary>
        public event Action DatabaseDeleted;


        /// <summary>
        /// The underlying database
        /// </summary>
        public ImageDB Database { get { return mImageDB; } }

        #endregion



        #region Copy/paste programming interface

        /// <summary>
        /// An operation for paste-related operations
        /// </summary>
        public class CopyPasteOperation : IDisposable
        {
            #region Programming interface

            /// <summary>
            /// The source of the operation
            /// </summary>
            public ModelDatabaseLister Source { get; private set; }


            /// <summary>
            /// THe items copied
            /// </summary>
            public List<object> Items { get; private set; }
            /// <summary>
            /// Set once at construction. Items removed later by the deletion handlers do not lower
            /// it.
            /// </summary>
            public int ItemCount { get; private set; }
            public Type ItemType { get; private set; }


            /// <summary>
            /// Whether the operation was "cut" (as opposed to copy)
            /// </summary>
            public bool Cut { get; set; }

            #endregion



            public CopyPasteOperation(ModelDatabaseLister source, IEnumerable<object> items)
            {
                // An empty sequence is rejected with the same exception as a null argument.
                if (source == null || items == null || !items.Any())
                    throw new ArgumentNullException();

                // Opens the source database and keeps it open for as long as the operation lives.
                // Dispose closes it with the same handle.
                mSourceHandle = source.Database.Open(true);

                Source = source;
                Items = new List<object>(items);
                ItemCount = Items.Count;
                // The operation is typed by its first item. The deletion handlers cast every item
                // to that type.
                ItemType = items.First().GetType();

                // Only the deletion event that matches ItemType is subscribed. DatabaseDeleted is
                // subscribed for every type.
                if (ItemType == typeof(Experiment))
                    Source.ExperimentDeleted += HandleExperimentDeleted;

                else if (ItemType == typeof(ModelProject))
                    Source.ProjectsDeleted += HandleProjectsDeleted;

                else if (ItemType == typeof(ModelGroup))
                    Source.GroupsDeleted += HandleGroupsDeleted;

                else if (ItemType == typeof(ModelFrame))
                    Source.FramesDeleted += HandleFramesDeleted;

                else throw new ArgumentException("Unknown item type");

                Source.DatabaseDeleted += HandleDatabaseDeleted;
            }


            /// <summary>
            /// Releases resources
            /// </summary>
            public void Dispose()
            {
                // Unsubscribing from all events is harmless even for events never subscribed,
                // because removing a delegate that is not attached does nothing.
                Source.DatabaseDeleted -= HandleDatabaseDeleted;
                Source.ExperimentDeleted -= HandleExperimentDeleted;
                Source.ProjectsDeleted -= HandleProjectsDeleted;
                Source.GroupsDeleted -= HandleGroupsDeleted;
                Source.FramesDeleted -= HandleFramesDeleted;

                Source.Database.Close(mSourceHandle); mSourceHandle = -1;

                Items.Clear();
            }


            /// <summary>
            /// Whether the given experiment was deleted (from the list of items)
            /// </summary>
            /// <param name="experiment">The GUID of the experiment</param>
            private void HandleExperimentDeleted(Guid experiment)
            {
                Items.RemoveAll(i => (i as Experiment).GUID == experiment);
            }


            /// <summary>
            /// Whether the given projects were deleted (from the list of items)
            /// </summary>
            /// <param name="projects">The IDs of the deleted projects</param>
            private void HandleProjectsDeleted(List<int> projects)
            {
                // The loop runs backwards so that RemoveAt does not shift items that have not been
                // visited yet.
                for (int itemIndex = Items.Count - 1; itemIndex >= 0; itemIndex--)
                    if (projects.Contains((Items[itemIndex] as ModelProject).ID))
                        Items.RemoveAt(itemIndex);
            }


            /// <summary>
            /// Whether the given groups were deleted (from the list of items)
            /// </summary>
            /// <param name="groups">The IDs of the deleted groups</param>
            private void HandleGroupsDeleted(List<int> groups)
            {
                for (int itemIndex = Items.Count - 1; itemIndex >= 0; itemIndex--)
                    if (groups.Contains((Items[itemIndex] as ModelGroup).ID))
                        Items.RemoveAt(itemIndex);
            }


            /// <summary>
            /// Whether the given frames were deleted (from the list of items)
            /// </summary>
            /// <param name="frames">The IDs of the deleted frames</param>
            private void HandleFramesDeleted(List<(Guid, int)> frames)
            {
                for (int itemIndex = Items.Count - 1; itemIndex >= 0; itemIndex--)
                    if (frames.Select(o => o.Item2).Contains((Items[itemIndex] as ModelFrame).ID))
                        Items.RemoveAt(itemIndex);
            }


            /// <summary>
            /// Whether the entire database was deleted (thus invalidating all items)
            /// </summary>
            private void HandleDatabaseDeleted()
            {
                Items.Clear();
            }


            // Lister internals
            private int mSourceHandle;
        }




        /// <summary>
        /// Create a paste operation based on a list of items
        /// </summary>
        /// <param name="items">The items to paste</param>
        /// <param name="cut">Whether items should be cut rather than copied</param>
        /// <returns></returns>
        public CopyPasteOperation CreateCopyPasteOperation(IEnumerable<object> items, bool cut = false)
        {
            // Cut is set after construction and is read by CanPaste and Paste.
            return new CopyPasteOperation(this, items) { Cut = cut };
        }



        /// <summary>
        /// Whether the specified paste operation is possible at the given destination
        /// </summary>
        /// <param name="operation">The operation</param>
        /// <param name="destination">
        /// The destination for the operation (or null if the destination is a database)
        /// </param>
        /// <returns></returns>
        public bool CanPaste(CopyPasteOperation operation, object destination)
        {
            // can't paste if either database is offline
            if (!Database.IsOnline || !operation.Source.Database.IsOnline) return false;
            // ItemCount is the count taken at construction, so removals from Items after that do
            // not change this test.
            if (operation.ItemCount <= 0) return false;

            // A null destination or an ImageDB stands for the database root. Only projects and
            // experiments are accepted there.
            if (destination == null || destination is ImageDB)
            {
                // projects are pasted into the database
                if (operation.ItemType == typeof(ModelProject))
                {
                    // Copying projects that belong to an experiment is allowed, but moving them is
                    // not.
                    if (operation.Cut)
                    {
                        // disallow moving projects in experiments
                        if (operation.Items.Any(p => ((p as ModelProject).ExperimentGuid != Guid.Empty)))
                            return false;
                    }

                    return true;
                }

                // experiments are pasted into the database
                if (operation.ItemType == typeof(Experiment))
                    return true;
            }

            else if (destination is ModelProject project)
            {
                // disallow pasting into experiments
                if (project.ExperimentGuid != Guid.Empty) return false;

                // groups are pasted into projects
                if (operation.ItemType == typeof(ModelGroup))
                {
                    // The destination project was already checked. This also refuses a cut when
                    // any source group sits in an experiment project.
                    if (operation.Cut)
                    {
                        // disallow moving groups out of experiments
                        if (operation.Items.Any(p => ((p as ModelGroup).Project.ExperimentGuid != Guid.Empty)))
                            return false;
                    }

                    return true;
                }
            }

            else if (destination is ModelGroup group)
            {
                // disallow pasting into experiments
                if (group.Project.ExperimentGuid != Guid.Empty) return false;

                // frames are pasted into groups
                if (operation.ItemType == typeof(ModelFrame))
                {
                    // The destination group was already checked. This also refuses a cut when any
                    // source frame sits in an experiment project.
                    if (operation.Cut)
                    {
                        // disallow moving frames out of experiments
                        if (operation.Items.Any(p => ((p as ModelFrame).Group.Project.ExperimentGuid != Guid.Empty)))
                            return false;
                    }

                    return true;
                }
            }

            // no supported paste operation
            return false;
        }



        /// <summary>
        /// Executes a paste operation at the given destination
        /// </summary>
        /// <param name="operation">The operation</param>
        /// <param name="destination">
        /// The destination for the operation (or null if the destination is a database)
        /// </param>
        /// <param name="cancel">A cancellation token</param>
        /// <param name="progress">A progress callback</param>
        public void Paste(CopyPasteOperation operation, object destination, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Silently does nothing when CanPaste refuses, so callers get no error.
            if (!CanPaste(operation, destination)) return;

            
            // get the new parent ids
            List<int> projectIDs = new List<int>();
            // Only the list and map that match the destination kind are filled. The others stay
            // empty or null and are passed on that way.
            List<int> groupIDs = new List<int>();
            List<(Guid FrameGuid, int FrameId)> frames = new List<(Guid, int)>();
            Dictionary<int, int> groupsToProjects = null;
            Dictionary<int, int> framesToGroups = null;

            if (destination == null || destination is ImageDB)
            {
                // paste experiments into the database
                if (operation.ItemType == typeof(Experiment))
                {
                    foreach (Experiment experiment in operation.Items.Cast<Experiment>().ToList())
                    {
                        if (operation.Cut) operation.Source.MoveExperiment(experiment, this, cancel, progress);
                        else operation.Source.CopyExperiment(experiment, this, cancel, progress);
                    }
                    return;
                }

                // paste projects into the database
                projectIDs = operation.Items.Cast<ModelProject>().Select(p => p.ID).ToList();
            }

            else if (destination is ModelProject project)
            {
                // paste groups into projects
                groupIDs = operation.Items.Cast<ModelGroup>().Select(p => p.ID).ToList();
                // Every pasted group maps to the destination project. ToDictionary throws
                // ArgumentException when the same group ID appears twice.
                groupsToProjects = groupIDs.ToDictionary(g => g, g => project.ID);
            }

            else if (destination is ModelGroup group)
            {
                // paste frames into groups
                frames = operation.Items.Cast<ModelFrame>().Select(p => (p.GUID, p.ID)).ToList();
                // The map is keyed by frame ID and every frame maps to the destination group. A
                // repeated frame ID makes ToDictionary throw.
                framesToGroups = frames.ToDictionary(f => f.Item2, f => group.ID);
            }



            // execute the operations
            // carrying the progress
            if (operation.Source == this)
            {
                // in the same database
                if (operation.Cut)
                {
                    // move the items
                    MoveInDatabase(groupsToProjects, framesToGroups, cancel, progress);
                }

                else
                {
                    // copy the items
                    CopyInDatabase(projectIDs, groupIDs, frames.Select(f => f.FrameId).ToList(), 
                        groupsToProjects, framesToGroups, cancel, progress);
                }
            }

            else
            {
                // between databases
                ImageDB.ImportOperation op = Database.CreateImportOperation(operation.Source.Database,
                    projectIDs, groupIDs, frames.Select(f => f.FrameId).ToList(),
                    groupsToProjects, framesToGroups, operation.Cut);

                op.Perform(cancel, progress);

                // give notice of copy-deletion
                if (op.Success && operation.Cut)
                    operation.Source.Deleted(projectIDs, groupIDs, frames);

                if (op.Success)
                {
                    // the projects no longer belong to the experiment
                    Context.Post(() =>
                    {
                        // GetProject returns null when the database is offline or the project is
                        // flagged for deletion.
                        foreach (int projectId in op.NewProjectIDs)
                            GetProject(projectId)?.SetExperimentGuid(Guid.Empty);
                    });

                    // give notice of copy-ing
                    NotifyAdded(op.NewProjectIDs, op.NewGroupIDs, op.NewFrames);
                }
            }
        }

        #endregion



        #region Experiment access and operations

        /// <summary>
        /// Returns the list of experiments in this database
        /// </summary>
        /// <returns>The experiment in this database</returns>
        public List<Experiment> GetExperiments()
        {
            lock (mLock)
            {
                var experiments = new List<Experiment>();
                if (!mImageDB.IsOnline) return experiments;

                // Models are built once per GUID and cached, so repeated calls return the same
                // instances.
                foreach (Guid guid in mImageDB.GetRegisteredExperiments())
                {
                    // leave the data loading/caching to the JsonStorageBase since this stuff is fast anway
                    if (!mExperiments.TryGetValue(guid, out var experiment))
                    {
                        experiment = new Experiment(guid, Context);
                        experiment.Storage.SetDatabase(mImageDB);
                        mExperiments[guid] = experiment;
                    }

                    // add the experiment to the list
                    experiments.Add(experiment);
                }

                return experiments;
            }
        }


        /// <summary>
        /// Gets the experiment for a GUID
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public Experiment GetExperiment(Guid guid)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return null;

                // A cached experiment is returned without checking the registry. An uncached one
                // is built only when the database registers its GUID, and null is returned
                // otherwise.
                if (!mExperiments.TryGetValue(guid, out var experiment) && mImageDB.GetRegisteredExperiments().Contains(guid))
                {
                    experiment = new Experiment(guid, Context);
                    experiment.Storage.SetDatabase(mImageDB);
                    mExperiments[guid] = experiment;
                }
                return experiment;
            }
        }



        /// <summary>
        /// Register a new experiment in the database
        /// </summary>
        /// <param name="experiment"></param>
        public void RegisterNewExperiment(Experiment experiment)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return;

                // A GUID already known is ignored: nothing is registered and no notice is sent.
                if (!mExperiments.ContainsKey(experiment.GUID))
                {
                    mExperiments[experiment.GUID] = experiment;

                    mImageDB.RegisterExperiment(experiment.GUID);

                    NotifyExperimentCreated(experiment.GUID);
                }
            }
        }



        /// <param name="experiment"></param>
        public void DeleteExperiment(Experiment experiment, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return;
                // The storage must be closed by every user before deletion. Otherwise this throws
                // before anything is changed.
                if (experiment.Storage.IsOpen) throw new InvalidOperationException("Storage cannot be open");

                ProgressGenerator pg = new ProgressGenerator(progress);

                try
                {
                    pg.Report(5);

                    // First, unregister from the database to prevent access
                    // Don't notify others yet! In case this fails we still want to keep track of the experiment
                    mImageDB.UnregisterExperiment(experiment.GUID);

                    // Second, delete the storage
                    experiment.Storage.DeleteStorage(cancel, pg.ObserveTo(90).NewTokenProgress());

                    // now the experiment is lost (unless we want to go offline and restore it)
                    experiment.IsDeleted = true;

                    mImageDB.DeleteAllAnalysisStorage(experiment.GUID);

                    // the projects that belong to the experiment are no longer part of it
                    foreach (ModelProject project in GetProjects())
                        if (project.ExperimentGuid == experiment.GUID)
                            project.SetExperimentGuid(Guid.Empty);

                    // finally, remove the experiment from the list of experiments
                    mExperiments.Remove(experiment.GUID);

                    // notifying others is only safe now
                    NotifyExperimentDeleted(experiment.GUID);
                }

                catch (OperationCanceledException)
                {
                    // try to restore the experiment
                    // actually we could just go on without this since all in-memory-objects are
                    // removed anyway and the objects will be manually re-registered when restoring
                    mImageDB.RegisterExperiment(experiment.GUID);
                }

                finally
                {
                    pg.Report(100);
                }
            }
        }



        public void ExportToNewDatabase(List<Guid> experiments, string newDatabasePath, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (!mImageDB.IsOnline) return;

            ProgressGenerator pg = new ProgressGenerator(progress);

            bool databaseCreated = false;

            try
            {
                // At first, I thought about the possibility to append the experiment to an existing database,
                // but that would most likely lead to compatibility problems with the database structures
                // and many conceptual problems, e.g., if the database is open elsewhere etc, hubla

                // So, instead, create a new database.
                if (!Directory.Exists(newDatabasePath))
                {
                    Directory.CreateDirectory(newDatabasePath);
                    if (!Directory.Exists(newDatabasePath))
                        throw new IOException("The destination directory could not be created");

                    databaseCreated = true;
                }


                ImageDB db = new ImageDB(newDatabasePath);

                ImageDB.CreateOperation create = db.CreateCreateOperation(ImageDBType.Main);
                // Any database already in the destination directory is overwritten.
                create.OverwriteDestinationOK = true;

                create.Perform(cancel, pg.ObserveTo(15).NewTokenProgress());


                // The new database gets its lister from the shared map, so the exported
                // experiments are registered in the same lister other code will receive.
                ModelDatabaseLister target = ListerForDatabase(db);
                ExportToExistingDatabase(experiments, target, cancel, pg.ObserveTo(100).NewTokenProgress());
            }

            // delete all files created for reverting
            catch (OperationCanceledException)
            {
                // Cleanup runs with CancellationToken.None so it cannot itself be cancelled. It
                // removes only the entries that ImageDB.ListRootFilesAndFolders lists, so other
                // files in the directory are kept.
                FileUtils.DeleteFilesAndFolders(newDatabasePath, ImageDB.ListRootFilesAndFolders(), false,
                                                            CancellationToken.None, pg.ObserveTo(100).NewIntProgress());

                // Only a directory created by this call is removed. The delete is not recursive,
                // so it succeeds only when the directory is empty.
                if (databaseCreated) 
                    Directory.Delete(newDatabasePath, false);

                throw;
            }

            finally
            {
                pg.Report(100);
            }
        }




        public void ExportToExistingDatabase(List<Guid> experiments, ModelDatabaseLister target, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (!mImageDB.IsOnline) return;

            ProgressGenerator pg = new ProgressGenerator(progress);

            try
            {
                // Each experiment gets an equal share of the progress. For example, with 4
                // experiments each one covers 25.
                pg.PrepareTicks(experiments.Count, 100);

                int expIndex = 0;
                foreach (Guid guid in experiments)
                {
                    cancel.ThrowIfCancellationRequested();

                    Experiment experiment = GetExperiment(guid);
                    // An unknown GUID stops the export. Experiments copied before it remain in the
                    // target.
                    if (experiment == null) throw new InvalidOperationException("Could not find experiment");

                    // The step label is only shown when there is more than one experiment, for
                    // example "Experiment 2/3".
                    if (experiments.Count > 1) 
                        pg.Report($"Experiment {++expIndex}/{experiments.Count}");

                    CopyExperiment(experiment, target, cancel, pg.ObserveTicks(1).NewTokenProgress());
                }
            }

            finally
            {
                pg.Report(100);
            }
        }





        public Experiment CopyExperiment(Experiment experiment, ModelDatabaseLister target, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (!mImageDB.IsOnline) return null;

            var cs = experiment.CaptureSummary;
            // A source that is still capturing is refused, because its storage may still be
            // changing.
            if (cs.LastCaptureStatus == Experiment.CaptureStatuses.Capturing) 
                throw new InvalidOperationException("Source experiment in capture status");

            var pg = new ProgressGenerator(progress);

            // The copy always gets a fresh GUID, so the source and the copy can share a database.
            Experiment destination = new Experiment(Guid.NewGuid(), Context);
            destination.Storage.SetDatabase(target.Database);

            int srcHandle = -1, destinationHandle = -1;
            IDictionary<Guid, Guid> frameMapping = null;

            try
            {
                pg.Report(0, "Opening");
                srcHandle = experiment.Storage.Open();
                // Returns null when either storage cannot be opened. The finally block still runs
                // and closes both handles.
                if (srcHandle < 0) return null;

                destinationHandle = destination.Storage.Open();
                if (destinationHandle < 0) return null;
                pg.Report(string.Empty);


                // copy experiment data
                experiment.CopyTo(destination);


                string name = experiment.Title;
                // Names are compared only with experiments cached in the target, under the
                // target's lock. Experiments there that were never loaded through GetExperiments
                // or GetExperiment take no part in the comparison.
                lock (target.mLock)
                {
                    // Picks the first title not already used in the target. Example: for "Scan",
                    // if "Scan" exists the name becomes "Scan - Copy"; if that exists too it
                    // becomes "Scan - Copy (2)", then "Scan - Copy (3)", and so on.
                    for (int i = 1; target.mExperiments.Values.Any(e => e.Title.Equals(name)); i++)
                    {
                        name = experiment.Title + " - Copy";
                        if (i > 1) name += $" ({i})";
                    }
                    destination.Title = name;
                }



                // copy the files
                // get new frame mapping guids
                experiment.Storage.CopyStorageTo(destination.Storage, cancel, pg.ObserveTo(90).NewTokenProgress(), out frameMapping);
                destination.Storage.Save();



                pg.Report("Copying analyses");

                // copy all analyses relevant
                // all analyses created for this experiment (like whole stats)
                // or any other analysis containing only this experiment
                // analyses containing multiple experiments will be copied once per experiment
                // this may cause data redundancy but is the only way to preserve analysis integrity
                foreach (Guid guid in mImageDB.ListAnalysisStorages(experiment.GUID))
                {
                    // A failing analysis is only logged to the console, so the remaining analyses
                    // are still copied.
                    try
                    {
                        // find source and target storage
                        ImageDB.IDBDirectoryStorage srcAnaStaStorage = mImageDB.GetAnalysisStorage(experiment.GUID, guid);
                        AnalysisStorage srcAnaStorage = new AnalysisStorage(srcAnaStaStorage, guid);
                        srcAnaStorage.LoadDescription();
                        Guid newGuid = Guid.NewGuid();
                        ImageDB.IDBDirectoryStorage targetAnaStaStorage = target.Database.CreateAnalysisStorage(destination.GUID, newGuid);



                        // copy all data to target storage
                        FileUtils.CopyFilesAndFolders(srcAnaStaStorage.Path, targetAnaStaStorage.Path, null, cancel,
                                                        pg.ObserveAmount(5).NewTokenProgress());


                        // update the description
                        AnalysisStorage targetAnaStorage = new AnalysisStorage(targetAnaStaStorage, newGuid);
                        targetAnaStorage.Description.Type = srcAnaStorage.Description.Type;
                        targetAnaStorage.Description.Name = srcAnaStorage.Description.Name;
                        targetAnaStorage.Description.LastSaveTime = srcAnaStorage.Description.LastSaveTime;
                        targetAnaStorage.Description.CreateTime = srcAnaStorage.Description.CreateTime;

                        foreach (Guid analysedExperimentGuid in srcAnaStorage.Description.Experiments)
                        {
                            Guid exp = analysedExperimentGuid;
                            // Only the source experiment's GUID is swapped for the copy's GUID.
                            // Other experiments named by the analysis keep their GUIDs.
                            if (exp == experiment.GUID) exp = destination.GUID;
                            targetAnaStorage.Description.Experiments.Add(exp);
                        }

                        targetAnaStorage.SaveDescription();
                    }

                    catch { Console.WriteLine("Warning could not copy analysis " + guid.ToString()); }
                }

                pg.Report(95, "Copying data stores");



                // copy all data associated with the experiment to the destination database
                Dictionary<Guid, Guid> settingMapping = new Dictionary<Guid, Guid>();   // need to create a new mapping later
                // The source store is looked up without creating it, while the target store is
                // created. When either one is null, no settings, results or cells are copied.
                AnalysisDataStore srcDataStore = mImageDB.GetAnalysisDataStoreByExperiment(experiment.GUID, false);
                AnalysisDataStore targetDataStore = target.Database.GetAnalysisDataStoreByExperiment(destination.GUID, true);


                if (srcDataStore != null && targetDataStore != null)
                {
                    // copy settings first
                    foreach (ADSFrameSetting setting in srcDataStore.LoadAllFrameSettings())
                    {
                        Guid newSettingGuid = Guid.NewGuid();
                        settingMapping[setting.GUID] = newSettingGuid;
                        targetDataStore.SaveFrameSetting(newSettingGuid, setting);
                    }


                    // then, copy the results
                    foreach (ADSFrameResult frameResult in srcDataStore.LoadAllFrameResults())
                    {
                        // Results of frames missing from frameMapping are skipped. A result whose
                        // setting was not among the loaded settings makes the settingMapping
                        // indexer throw KeyNotFoundException.
                        if (frameMapping.ContainsKey(frameResult.Frame))
                            targetDataStore.SaveFrameResult(frameMapping[frameResult.Frame], settingMapping[frameResult.Setting], frameResult);
                    }


                    // and, finally, copy the cells
                    foreach (ADSFrameCellList cells in srcDataStore.LoadAllFrameCellLists())
                    {
                        if (frameMapping.ContainsKey(cells.Frame))
                            targetDataStore.SaveFrameCellList(frameMapping[cells.Frame], settingMapping[cells.Setting], cells);
                    }
                }

                // The copy is registered last, so it only appears in the target once everything
                // has been copied. On an exception or cancellation it is never registered or
                // announced.
                target.RegisterNewExperiment(destination);
            }

            finally
            {
                pg.Report(100);

                experiment.Storage.Close(srcHandle);
                destination.Storage.Close(destinationHandle);
            }

            return destination;
        }




        public void MoveExperiment(Experiment experiment, ModelDatabaseLister target, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return;
                ProgressGenerator pg = new ProgressGenerator(progress);

                try
                {
                    // The source is deleted only after the copy returns without throwing.
                    // DeleteExperiment takes mLock again, which is allowed because Monitor locks
                    // are re-entrant. The copy reports up to 80 and the delete takes the rest.
                    CopyExperiment(experiment, target, cancel, pg.ObserveTo(80).NewTokenProgress());
                    DeleteExperiment(experiment, cancel, pg.ObserveTo(100).NewTokenProgress());
                }

                finally
                {
                    pg.Report(100);
                }
            }
        }

        #endregion



        #region Database operations

        /// <summary>
        /// Deletes the database permanently
        /// </summary>
        /// <param name="cancel">A cancellation token</param>
        /// <param name="progress">A progress callback</param>
        /// <returns></returns>
        public void DeleteDatabase(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            lock (mLock)
            {
                if (mImageDB.IsOnline)
                    throw new InvalidOperationException("Database cannot be open");

                // The database must be offline before it can be deleted.
                mImageDB.CreateDeleteOperation().Perform(cancel, progress);
            }
        }

        #endregion



        #region Project, group and frame operations

        /// <summary>
        /// Deletes the given items from the database
        /// </summary>
        /// <param name="projects">Projects to delete or null</param>
        /// <param name="groups">Groups to delete or null</param>
        /// <param name="frames">Frames to delete or null</param>
        /// <param name="cancel">A cancellation token</param>
        /// <param name="progress">A progress callback</param>
        public async Task DeleteInDatabase(List<ModelProject> projects, List<ModelGroup> groups, List<ModelFrame> frames, 
            CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Stages: the content operation is built on the thread pool, the items are flagged and
            // announced as deleted, the operation runs on the thread pool, and then the flags are
            // lifted. The ID lists the operation returns drive the flags, not the arguments. A
            // null argument list means nothing of that kind is named.
            if (!mImageDB.IsOnline) return;
            ImageDB.DeleteContentOperation op = null;

            try
            {
                // preparing stage
                new ProgressGenerator(progress).Report("Preparing to delete");

                await Task.Run(() => op = mImageDB.CreateDeleteContentOperation(
                    projects == null ? null : projects.Select(p => p.ID).ToList(),
                    groups == null ? null : groups.Select(g => g.ID).ToList(),
                    frames == null ? null : frames.Select(f => f.ID).ToList()));


                // deleting stage
                cancel.ThrowIfCancellationRequested();
                // Flags the items and posts their deletion notice before the slow operation runs.
                // FulfilDelete afterwards only lifts the flags, because subscribers have already
                // been told.
                PrepareDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);
                await Task.Run(() => op.Perform(cancel, progress));
                FulfilDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);

                Context.Post(() => ContentChanged?.Invoke());
            }

            // deleting stopped
            catch (OperationCanceledException)
            {
                // On cancellation the flags are lifted and the items are announced as added again.
                // Any other exception propagates after the finally block.
                CancelDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);
            }


            // notify changed connections
            finally
            {
                // Runs after success, cancellation and failure alike. Group counts are read again
                // from the database, because a partial delete may already have removed some
                // groups.
                foreach (ModelProject project in op.AffectedProjectIDs.Select(p => GetProject(p)))
                {
                    project.GroupCount = mImageDB.GetNumberOfGroupsInProject(project.ID);
                    project.NotifyUpdated();
                }

                foreach (ModelGroup group in op.AffectedGroupIDs.Select(g => GetGroup(g)))
                    group.NotifyUpdated();
            }
        }



        /// <summary>
        /// Same stages as DeleteInDatabase. Only building and performing the operation run on the
        /// thread pool; flagging, notices and the final refresh run on the calling thread.
        /// </summary>
        public async Task DeleteInDatabaseAsync(List<ModelProject> projects, List<ModelGroup> groups, List<ModelFrame> frames,
            CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (!mImageDB.IsOnline) return;
            ImageDB.DeleteContentOperation op = null;

            try
            {
                // preparing stage
                new ProgressGenerator(progress).Report("Preparing to delete");

                await Task.Run(() => op = mImageDB.CreateDeleteContentOperation(
                    projects == null ? null : projects.Select(p => p.ID).ToList(),
                    groups == null ? null : groups.Select(g => g.ID).ToList(),
                    frames == null ? null : frames.Select(f => f.ID).ToList()));


                // deleting stage
                cancel.ThrowIfCancellationRequested();
                PrepareDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);
                await Task.Run(() => op.Perform(cancel, progress));
                FulfilDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);

                Context.Post(() => ContentChanged?.Invoke());
            }

            // deleting stopped
            catch (OperationCanceledException)
            {
                CancelDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);
            }


            // notify changed connections
            finally
            {
                foreach (ModelProject project in op.AffectedProjectIDs.Select(p => GetProject(p)))
                {
                    project.GroupCount = mImageDB.GetNumberOfGroupsInProject(project.ID);
                    project.NotifyUpdated();
                }

                foreach (ModelGroup group in op.AffectedGroupIDs.Select(g => GetGroup(g)))
                    group.NotifyUpdated();
            }
        }



        /// <summary>
        /// Moves the given items in the database
        /// </summary>
        /// <param name="groupsToProjects">Mapping of groups to move to new parents</param>
        /// <param name="framesToGroups">Mapping of frames to move to new parents</param>
        /// <param name="cancel">A cancellation token</param>
        /// <param name="progress">A progress callback</param>
        public void MoveInDatabase(Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups, 
            CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (!mImageDB.IsOnline) return;
            ImageDB.MoveContentOperation op = mImageDB.CreateMoveContentOperation(groupsToProjects, framesToGroups);

            // A cancelled move is swallowed. No Moved or ContentChanged notice is posted, but the
            // finally block still refreshes the affected projects and groups.
            try
            {
                // moving stage
                op.Perform(cancel, progress);

                // Moved drops the cached group and frame models, so the next getter call rebuilds
                // them with their new parents.
                Context.Post(() => Moved(op.MovedGroupIDs, op.MovedFrames));

                Context.Post(() => ContentChanged?.Invoke());
            }

            // moving stopped
            catch (OperationCanceledException) { }

            // notify changed connections
            finally
            {
                foreach (ModelProject project in op.AffectedProjectIDs.Select(p => GetProject(p)))
                {
                    project.GroupCount = mImageDB.GetNumberOfGroupsInProject(project.ID);
                    project.NotifyUpdated();
                }

                foreach (ModelGroup group in op.AffectedGroupIDs.Select(g => GetGroup(g)))
                    group.NotifyUpdated();
            }
        }



        /// <summary>
        /// Copies the given items in the database
        /// </summary>
        /// <param name="projects">Projects to copy or null</param>
        /// <param name="groups">Groups to copy or null</param>
        /// <param name="frames">Frames to copy or null</param>
        /// <param name="groupsToProjects">Mapping of groups to specific projects</param>
        /// <param name="framesToGroups">Mapping of frames to specific groups</param>
        /// <param name="cancel">A cancellation token</param>
        /// <param name="progress">A progress callback</param>
        public void CopyInDatabase(List<int> projects, List<int> groups, List<int> frames,
            Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups, 
            CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (!mImageDB.IsOnline) return;
            ImageDB.CopyContentOperation op = mImageDB.CreateCopyContentOperation(projects, groups, frames, groupsToProjects, framesToGroups);

            try
            {
                // copying stage
                op.Perform(cancel, progress);

                // Copied projects never belong to an experiment, even when their source did.
                Context.Post(() =>
                {
                    // the projects no longer belong to the experiment
                    foreach (int projectId in op.NewProjectIDs)
                        GetProject(projectId)?.SetExperimentGuid(Guid.Empty);
                });

                Context.Post(() => Added(op.NewProjectIDs, op.NewGroupIDs, op.NewFrames));

                Context.Post(() => ContentChanged?.Invoke());
            }

            // copying stopped
            catch (OperationCanceledException) { }

            // notify changed connections
            finally
            {
                foreach (ModelProject project in op.AffectedProjectIDs.Select(p => GetProject(p)))
                {
                    project.GroupCount = mImageDB.GetNumberOfGroupsInProject(project.ID);
                    project.NotifyUpdated();
                }

                foreach (ModelGroup group in op.AffectedGroupIDs.Select(g => GetGroup(g)))
                    group.NotifyUpdated();
            }
        }



        /// <summary>
        /// Notifies that the given items have been added
        /// </summary>
        /// <param name="projectIDs">The IDs of the added projects (or null)</param>
        /// <param name="groupIDs">The IDs of the added groups (or null)</param>
        /// <param name="frames">The GUIDs of the added frames (or null)</param>
        private void Added(List<int> projectIDs, List<int> groupIDs, List<(Guid FrameGuid, int NewGroupId)> frames)
        {
            // Events are raised on the calling thread. Callers post this through Context.
            if (ProjectsAdded != null && projectIDs != null) ProjectsAdded(projectIDs);
            if (GroupsAdded != null && groupIDs != null) GroupsAdded(groupIDs);
            if (FramesAdded != null && frames != null) FramesAdded(frames);
        }



        #region Temporariy caches of deleted item IDs

        // s. A. our declarations at the end of this class
        // their purpose is to keep items flagged for deletion unavailable until the deleting operation finished



        /// <summary>
        /// Notifies that the given items have been deleted
        /// </summary>
        /// <param name="projectIDs">The IDs of the deleted projects (or null)</param>
        /// <param name="groupIDs">The IDs of the deleted groups (or null)</param>
        /// <param name="frames">The GUIDs of the deleted frames (or null)</param>
        public void Deleted(List<int> projectIDs, List<int> groupIDs, List<(Guid FrameGuid, int FrameId)> frames)
        {
            // Cached models are removed under the lock, while the events are raised outside it.
            lock (mLock)
            {
                if (projectIDs != null) projectIDs.ForEach(i => mProjects.Remove(i));
                if (groupIDs != null) groupIDs.ForEach(i => mGroups.Remove(i));
                if (frames != null) frames.ForEach(i => mFrames.Remove(i.FrameGuid));
            }

            if (ProjectsDeleted != null && projectIDs != null) ProjectsDeleted(projectIDs);
            if (GroupsDeleted != null && groupIDs != null) GroupsDeleted(groupIDs);
            if (FramesDeleted != null && frames != null) FramesDeleted(frames);

            // backward - compatibility (!!)
            if (FramesDeletedStatic != null && frames != null) FramesDeletedStatic(frames);
        }



        /// <summary>
        /// Notifies that the given items have been moved
        /// </summary>
        /// <param name="groupIDs">The IDs of the moved groups (or null)</param>
        /// <param name="frames">The GUIDs of the moved frames (or null)</param>
        public void Moved(List<int> groupIDs, List<(Guid FrameGuid, int FromGroupId, int ToGroupId)> frames)
        {
            // Removing the cached models makes the getters rebuild them with their new parents.
            if (groupIDs != null)
            {
                groupIDs.ForEach(i => mGroups.Remove(i));
            }

            if (frames != null)
            {
                frames.ForEach(i => mFrames.Remove(i.FrameGuid));
            }

            if (GroupsMoved != null && groupIDs != null) GroupsMoved(groupIDs);
            if (FramesMoved != null && frames != null) FramesMoved(frames);
        }




        #endregion



        #region Access methods

        /// <summary>
        /// Gets all projects
        /// </summary>
        /// <returns></returns>
        public List<ModelProject> GetProjects()
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return new List<ModelProject>();

                List<ModelProject> models = new List<ModelProject>();
                foreach (var project in mImageDB.GetProjects())
                {
                    // Projects flagged for deletion are skipped even though the database still
                    // lists them.
                    if (!mTempDeletedProjectIDs.Contains(project.ProjectID))
                    {
                        // A cached model is returned as it is. Its fields come from when it was
                        // built, and RenameProject keeps its name current.
                        ModelProject model = mProjects.ContainsKey(project.ProjectID) ? mProjects[project.ProjectID] : null;
                        if (model == null)
                        {
                            // A project without an experiment gets Guid.Empty, and one without a
                            // date gets DateTime.MinValue.
                            model = new ModelProject
                            {
                                Database = mImageDB,
                                DatabaseLister = this,
                                ID = project.ProjectID,
                                Name = project.Name,
                                ExperimentGuid = project.Experiment.GetValueOrDefault(),
                                CreateDateTime = project.CreateDateTime.GetValueOrDefault(),
                                GroupCount = mImageDB.GetNumberOfGroupsInProject(project.ProjectID)
                            };
                            mProjects[model.ID] = model;
                        }

                        models.Add(model);
                    }
                }
                return models;
            }
        }


        
        /// <summary>
        /// Gets a project
        /// </summary>
        /// <param name="projectID"></param>
        /// <returns></returns>
        public ModelProject GetProject(int projectID)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return null;
                if (mTempDeletedProjectIDs.Contains(projectID)) return null;

                ModelProject model = mProjects.ContainsKey(projectID) ? mProjects[projectID] : null;
                if (model == null)
                {
                    var project = mImageDB.GetProject(projectID);
                    if (project != null)
                    {
                        model = new ModelProject
                        {
                            Database = mImageDB,
                            DatabaseLister = this,
                            ID = project.ProjectID,
                            Name = project.Name,
                            ExperimentGuid = project.Experiment.GetValueOrDefault(),
                            CreateDateTime = project.CreateDateTime.GetValueOrDefault(),
                            GroupCount = mImageDB.GetNumberOfGroupsInProject(project.ProjectID)
                        };
                        mProjects[model.ID] = model;
                    }
                }
                return model;
            }
        }



        /// <summary>
        /// Gets the IDs for all projects
        /// </summary>
        /// <returns></returns>
        public List<int> GetProjectIDs()
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return new List<int>();
                // Except also removes duplicate IDs.
                return mImageDB.GetProjectIDs().Except(mTempDeletedProjectIDs).ToList();
            }
        }



        /// <summary>
        /// Creates a new project in the database
        /// </summary>
        /// <param name="name">The project's name</param>
        /// <param name="id">The ID for the new project (or 0 if creation unsuccessful)</param>
        /// <param name="dateTime">A date for the new project</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors CreateNewProject(string name, out int id, DateTime dateTime)
        {
            lock (mLock)
            {
                // The out value is set before the offline return, so callers always see 0 on
                // failure.
                id = 0;
                if (!mImageDB.IsOnline) return Errors.Unspecified;

                var error = mImageDB.AddNewProject(name, dateTime, out id);
                // The cast keeps the numeric value, so Errors has to use the same numbers as
                // ImageDB.ProjectGroupError.
                if (error != ImageDB.ProjectGroupError.Success)
                    return (Errors)error;


                // Subscribers are only notified for a positive ID.
                if (id > 0)
                {
                    // The ID is passed as the post state, and the notice runs on the Context
                    // thread.
                    Context.Post(i => ProjectsAdded?.Invoke(i.InList()), id);
                    Context.Post(() => ContentChanged?.Invoke());
                }
                return Errors.Success;
            }
        }



        /// <summary>
        /// Creates a new project in the database
        /// </summary>
        /// <param name="name">The project's name</param>
        /// <param name="id">The ID for the new project (or 0 if creation unsuccessful)</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors CreateNewProject(string name, out int id)
        {
            return CreateNewProject(name, out id, DateTime.Now);
        }



        /// <summary>
        /// Renames a project in the database
        /// </summary>
        /// <param name="project">The project to rename</param>
        /// <param name="newName">The project's new name</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors RenameProject(ModelProject project, string newName)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return Errors.Unspecified;

                var error = mImageDB.RenameProject(newName, project.ID);
                if (error != ImageDB.ProjectGroupError.Success)
                    return (Errors)error;

                // The model is changed only after the database accepted the new name.
                project.Name = newName;
                project.NotifyUpdated();
                return Errors.Success;
            }
        }



        /// <summary>
        /// Checks a new project name
        /// </summary>
        /// <param name="name">The project's name</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors CheckNewProjectName(string name)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return Errors.Unspecified;

                return (Errors)mImageDB.CheckNewProjectName(name);
            }
        }



        /// <summary>
        /// Gets all groups for the given projects
        /// </summary>
        /// <param name="projects">The projects to get the groups for</param>
        /// <returns></returns>
        public List<ModelGroup> GetGroups(IEnumerable<ModelProject> projects)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return new List<ModelGroup>();

                List<ModelGroup> models = new List<ModelGroup>();

                // Null projects in the sequence are skipped.
                foreach (ModelProject project in projects.Where(p => p != null))
                {
                    foreach (var group in mImageDB.GetGroups(project.ID))
                    {
                        if (!mTempDeletedGroupIDs.Contains(group.GroupID))
                        {
                            ModelGroup model = mGroups.ContainsKey(group.GroupID) ? mGroups[group.GroupID] : null;
                            if (model == null)
                            {
                                model = new ModelGroup(project)
                                {
                                    Database = mImageDB,
                                    DatabaseLister = this,       // we need this e.g. for notification delegates !!
                                    ID = group.GroupID,
                                    Name = group.Name,
                                    CreateDateTime = group.CreateDateTime.GetValueOrDefault(),
                                };
                                mGroups[model.ID] = model;
                            }

                            models.Add(model);
                        }
                    }
                }
                return models;
            }
        }


        /// <summary>
        /// Gets a group
        /// </summary>
        /// <param name="groupID"></param>
        /// <returns></returns>
        public ModelGroup GetGroup(int groupID)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return null;
                if (mTempDeletedGroupIDs.Contains(groupID)) return null;

                ModelGroup model = mGroups.ContainsKey(groupID) ? mGroups[groupID] : null;
                if (model == null)
                {
                    var group = mImageDB.GetGroup(groupID);
                    if (group != null)
                    {
                        // The parent comes from GetProject, which returns null when its project is
                        // flagged for deletion or not found.
                        model = new ModelGroup(GetProject(group.ProjectID))
                        {
                            Database = mImageDB,
                            DatabaseLister = this,       // we need this e.g. for notification delegates !!
                            ID = group.GroupID,
                            Name = group.Name,
                            CreateDateTime = group.CreateDateTime.GetValueOrDefault(),
                        };
                        mGroups[model.ID] = model;
                    }
                }
                return model;
            }
        }



        /// <summary>
        /// Gets the IDs for all groups of a project
        /// </summary>
        /// <returns></returns>
        public List<int> GetGroupIDs(IEnumerable<int> projectIDs)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return new List<int>();
                // Hides the groups of flagged projects as well as flagged groups.
                return mImageDB.GetGroupIDs(projectIDs.Except(mTempDeletedProjectIDs)).Except(mTempDeletedGroupIDs).ToList();
            }
        }



        /// <summary>
        /// Creates a new group in the database
        /// </summary>
        /// <param name="project">The project</param>
        /// <param name="name">The group's name</param>
        /// <param name="id">The ID for the new group (or 0 if creation unsuccessful)</param>
        /// <param name="dateTime">A date for the new group</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors CreateNewGroup(ModelProject project, string name, out int id, DateTime dateTime)
        {
            lock (mLock)
            {
                id = 0;
                if (!mImageDB.IsOnline) return Errors.Unspecified;

                var error = mImageDB.AddNewGroup(name, project.ID, dateTime, out id);
                if (error != ImageDB.ProjectGroupError.Success)
                    return (Errors)error;


                if (id > 0)
                {
                    // The group count is read again from the database rather than increased by
                    // one.
                    project.GroupCount = mImageDB.GetNumberOfGroupsInProject(project.ID);
                    project.NotifyUpdated();

                    Context.Post(i => GroupsAdded?.Invoke(i.InList()), id);
                    Context.Post(() => ContentChanged?.Invoke());
                }
                return Errors.Success;
            }
        }



        /// <summary>
        /// Creates a new group in the database
        /// </summary>
        /// <param name="project">The project</param>
        /// <param name="name">The group's name</param>
        /// <param name="id">The ID for the new group (or 0 if creation unsuccessful)</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors CreateNewGroup(ModelProject project, string name, out int id)
        {
            return CreateNewGroup(project, name, out id, DateTime.Now);
        }



        /// <summary>
        /// Renames a group in the database
        /// </summary>
        /// <param name="project">The group to rename</param>
        /// <param name="newName">The group's new name</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors RenameGroup(ModelGroup group, string newName)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return Errors.Unspecified;

                var error = mImageDB.RenameGroup(newName, group.ID);
                if (error != ImageDB.ProjectGroupError.Success)
                    return (Errors)error;

                group.Name = newName;
                group.NotifyUpdated();
                return Errors.Success;
            }
        }



        /// <summary>
        /// Checks a new project name
        /// </summary>
        /// <param name="name">The project's name</param>
        /// <returns>An error code if unsuccessful, or Errors.Success</returns>
        public Errors CheckNewGroupName(string name, int projectID)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return Errors.Unspecified;

                return (Errors)mImageDB.CheckNewGroupName(name, projectID);
            }
        }



        /// <summary>
        /// Gets all frames for the given groups
        /// </summary>
        /// <param name="groups">The groups to get the frames for</param>
        /// <returns></returns>
        public List<ModelFrame> GetFrames(IEnumerable<ModelGroup> groups)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return new List<ModelFrame>();

                List<ModelFrame> models = new List<ModelFrame>();
                foreach (ModelGroup group in groups.Where(g => g != null))
                {
                    foreach (var frame in mImageDB.GetFrames(group.ID))
                    {
                        if (!mTempDeletedFrameGUIDs.Contains(frame.GUID))
                        {
                            ModelFrame model;
                            if (!mFrames.TryGetValue(frame.GUID, out model))
                            {
                                model = new ModelFrame(frame)
                                {
                                    Database = mImageDB,
                                    DatabaseLister = this
                                };
                                mFrames[frame.GUID] = model;
                            }

                            models.Add(model);
                        }
                    }
                }
                return models;
            }
        }



        /// <summary>
        /// Gets a frame for the given GUID
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public ModelFrame GetFrame(Guid guid)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return null;
                if (mTempDeletedFrameGUIDs.Contains(guid)) return null;

                ModelFrame model;
                if (!mFrames.TryGetValue(guid, out model))
                {
                    var frame = mImageDB.GetFrame(guid);
                    if (frame != null)
                    {
                        model = new ModelFrame(frame)
                        {
                            Database = mImageDB,
                            DatabaseLister = this
                        };
                        mFrames[frame.GUID] = model;
                    }
                }

                return model;
            }
        }

        /// <summary>
        /// Gets multiple frame for the given GUID
        /// </summary>
        /// <param name="guids">The frame GUIDs</param>
        /// <param name="cancel">Cancellation token</param>
        /// <param name="progress">Progress reporter</param>
        /// <returns></returns>
        public IEnumerable<ModelFrame> GetFrames(IEnumerable<Guid> guids, CancellationToken cancel, IProgress<int> progress)
        {
            // The lock is taken inside an iterator, so nothing here runs until enumeration starts.
            // mLock then stays held across every yield until the enumeration ends or the
            // enumerator is disposed. Other threads calling into the lister wait that long, while
            // the enumerating thread may re-enter because Monitor locks are re-entrant.
            lock (mLock)
            {
                if (!mImageDB.IsOnline) yield break;

                // Optimization: Read all frames one-by-one so that the database's caching is optimal
                ProgressGenerator pg = new ProgressGenerator(progress);
                HashSet<Guid> remainingGuids = new HashSet<Guid>();
                foreach (Guid guid in guids)
                {
                    cancel.ThrowIfCancellationRequested();

                    if (!mTempDeletedFrameGUIDs.Contains(guid))
                    {
                        if (mFrames.TryGetValue(guid, out var model))
                        {
                            // Cached frames are yielded first, in the order of guids, and a cached
                            // GUID that appears twice in guids is yielded twice. Uncached GUIDs go
                            // into a set and come out once each, in the order the database lists
                            // its frames.
                            yield return model;
                        }

                        else remainingGuids.Add(guid);
                    }
                }

                pg.PrepareTicks(remainingGuids.Count, 100);

                try
                {
                    // Walks every frame of the database once and matches it against the set,
                    // rather than looking up each GUID on its own.
                    foreach (var dbFrame in mImageDB.GetAllFrames())
                    {
                        pg.Tick(1);
                        cancel.ThrowIfCancellationRequested();

                        if (remainingGuids.Contains(dbFrame.GUID))
                        {
                            ModelFrame frame = mFrames[dbFrame.GUID] = new ModelFrame(dbFrame)
                            {
                                Database = mImageDB,
                                DatabaseLister = this
                            };

                            yield return frame;
                        }
                    }
                }

                finally
                {
                    pg.Report(100);
                }
            }
        }


        /// <summary>
        /// Gets all frames for the given take
        /// </summary>
        /// <param name="take">The take</param>
        /// <returns></returns>
        public IEnumerable<ModelFrame> GetFramesByTake(Guid take)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) yield break;

                foreach (var dbFrame in mImageDB.GetAllFramesByTake(take))
                {
                    ModelFrame frame;
                    if (!mFrames.TryGetValue(dbFrame.GUID, out frame))
                        mFrames[dbFrame.GUID] = frame = new ModelFrame(dbFrame)
                        {
                            Database = mImageDB,
                            DatabaseLister = this
                        };

                    yield return frame;
                }
            }
        }



        /// <summary>
        /// Gets a frame for the given database frame (obsolete, use GUID instead)
        /// </summary>
        /// <param name="dbFrame"></param>
        /// <returns></returns>
        public ModelFrame GetFrame(PIFrame dbFrame)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return null;
                // A frame without a GUID is looked up as Guid.Empty.
                Guid guid = dbFrame.GUID.GetValueOrDefault();
                if (mTempDeletedFrameGUIDs.Contains(guid)) return null;

                ModelFrame model;
                if (!mFrames.TryGetValue(guid, out model))
                {
                    var frame = mImageDB.GetFrame(dbFrame);
                    model = new ModelFrame(frame)
                    {
                        Database = mImageDB,
                        DatabaseLister = this
                    };
                    mFrames[frame.GUID] = model;
                }

                return model;
            }
        }



        /// <summary>
        /// Gets the IDs for all frames in a group
        /// </summary>
        /// <returns></returns>
        public List<int> GetFrameIDs(IEnumerable<int> groupIDs)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return new List<int>();

                List<int> frameIDs = new List<int>();
                foreach (int groupId in groupIDs)
                    frameIDs.AddRange(mImageDB.GetFrameIDs(groupId));

                return frameIDs;
            }
        }



        /// <summary>
        /// Creates a new frame
        /// </summary>
        /// <param name="group">The parent group</param>
        /// <param name="frameGUID">The GUID of the frame to create</param>
        /// <param name="date">The date to save with the frame</param>
        /// <param name="description">A description</param>
        /// <param name="take">The GUID of the take this frame belongs to</param>
        /// <param name="collection">The index of the collection this frame belongs to</param>
        /// <param name="vesselName">The name of the vessel this frame was taken at</param>
        /// <param name="xPos">The x position of the stage when this frame was taken</param>
        /// <param name="yPos">The y position of the stage when this frame was taken</param>
        /// <param name="zPos">The z position of the stage when this frame was taken</param>
        /// <param name="serial">The HoloMonitor's serial number</param>
        /// <returns></returns>
        public ModelFrame CreateNewFrame(ModelGroup group, Guid frameGUID, DateTime date, string description,
            Guid? take, int collection, string vesselName, int wellID, double xPos, double yPos, double zPos, int wellPositionIndex, ProductCodes product, int serial, int stageSerial)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return null;

                // The first date is the one passed in, and the second is the time of creation. The
                // device string is built from the ProductCodes name with a fixed prefix.
                var dbFrame = mImageDB.AddNewFrame(
                    group.ID,
                    frameGUID,
                    date,
                    DateTime.Now,
                    description,
                    take,
                    collection,
                    vesselName,
                    wellID,
                    xPos, yPos, zPos, wellPositionIndex,
                    "HoloMonitor® " + product.ToString(),
                    App.ProgramName,
                    serial,
                    stageSerial);

                if (dbFrame != null)
                {
                    group.NotifyUpdated();
                    mFrames[dbFrame.GUID] = new ModelFrame(dbFrame)
                    {
                        Database = mImageDB,
                        DatabaseLister = this
                    };

                    // The second element is the frame's group ID.
                    Context.Post(() => FramesAdded?.Invoke((dbFrame.GUID, dbFrame.GroupID).InList()));
                    Context.Post(() => ContentChanged?.Invoke());
                    return mFrames[dbFrame.GUID];
                }

                return null;
            }
        }



        /// <summary>
        /// Creates a new frame
        /// </summary>
        /// <param name="group">The parent group</param>
        /// <param name="date">The date to save with the frame</param>
        /// <param name="description">A description</param>
        /// <param name="take">The GUID of the take this frame belongs to</param>
        /// <param name="collection">The index of the collection this frame belongs to</param>
        /// <param name="vesselName">The name of the vessel this frame was taken at</param>
        /// <param name="xPos">The x position of the stage when this frame was taken</param>
        /// <param name="yPos">The y position of the stage when this frame was taken</param>
        /// <param name="zPos">The z position of the stage when this frame was taken</param>
        /// <param name="serial">The HoloMonitor's serial number</param>
        /// <returns></returns>
        public ModelFrame CreateNewFrame(ModelGroup group, DateTime date, string description,
            Guid? take, int collection, string vesselName, int wellID, double xPos, double yPos, double zPos, int wellPositionIndex, ProductCodes product, int serial, int stageSerial)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return null;

                var dbFrame = mImageDB.AddNewFrame(
                    group.ID,
                    date,
                    DateTime.Now,
                    description,
                    take,
                    collection,
                    vesselName,
                    wellID,
                    xPos,
                    yPos,
                    zPos,
                    wellPositionIndex,
                    "HoloMonitor® " + product.ToString(),
                    App.ProgramName,
                    serial,
                    stageSerial);

                if (dbFrame != null)
                {
                    group.NotifyUpdated();
                    mFrames[dbFrame.GUID] = new ModelFrame(dbFrame)
                    {
                        Database = mImageDB,
                        DatabaseLister = this
                    };

                    Context.Post(() => FramesAdded?.Invoke((dbFrame.GUID, dbFrame.GroupID).InList()));
                    Context.Post(() => ContentChanged?.Invoke());
                    return mFrames[dbFrame.GUID];
                }

                return null;
            }
        }



        /// <summary>
        /// Deletes the given frame from the database
        /// </summary>
        /// <param name="frame"></param>
        public void DeleteFrame(ModelFrame frame)
        {
            lock (mLock)
            {
                if (!mImageDB.IsOnline) return;

                // Runs synchronously under the lock and cannot be cancelled. Its deletion notice
                // is still posted before the delete runs.
                var op = mImageDB.CreateDeleteContentOperation(null, null, frame.ID.InList());
                PrepareDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);

                try
                {
                    op.Perform(CancellationToken.None);
                    FulfilDelete(op.ProjectIDsToDelete, op.GroupIDsToDelete, op.FramesToDelete);
                    Context.Post(() => ContentChanged?.Invoke());
                }

                finally
                {
                    foreach (ModelGroup group in op.AffectedGroupIDs.Select(g => GetGroup(g)))
                        group.NotifyUpdated();
                }
            }
        }

        #endregion


        #endregion



        #region Internals

        // the project's DB
        private ImageDB mImageDB;

        // experiments stored in this database (no GUID means no experiment but we can reduce code complexity by prevent null problems)
        private Dictionary<Guid, Experiment> mExperiments = new Dictionary<Guid, Experiment>();

        // cached models for projects, groups and frames
        private Dictionary<int, ModelProject> mProjects = new Dictionary<int, ModelProject>();
        private Dictionary<int, ModelGroup> mGroups = new Dictionary<int, ModelGroup>();
        private Dictionary<Guid, ModelFrame> mFrames = new Dictionary<Guid, ModelFrame>();


        // IDs of items flagged for deletion
        // (keeping them unavailable until the deleting operation finished)
        private List<int> mTempDeletedProjectIDs = new List<int>();
        private List<int> mTempDeletedGroupIDs = new List<int>();
        private List<Guid> mTempDeletedFrameGUIDs = new List<Guid>();


        // locking object
        private object mLock = new object();




        /// <summary>
        /// Sets a database for the model
        /// </summary>
        /// <param name="imageDB"></param>
        private ModelDatabaseLister(ImageDB imageDB)
        {
            // The handlers are removed again in Dispose.
            mImageDB = imageDB ?? throw new ArgumentNullException(nameof(imageDB));
            mImageDB.PropertyChanged += HandleImageDBPropertyChanged;
            mImageDB.Deleted += HandleImageDBDeleted;
        }



        /// <summary>
        /// Called only when the database is deleted.
        /// </summary>
        private void Dispose()
        {
            mImageDB.PropertyChanged -= HandleImageDBPropertyChanged;
            mImageDB.Deleted -= HandleImageDBDeleted;
        }


        
        /// <summary>
        /// Clears the cached items if the database goes offline
        /// </summary>
        private void HandleImageDBPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Going offline empties the model caches and the deletion flags, but not mExperiments.
            if (mImageDB == sender && e.PropertyName == "IsOnline" && !mImageDB.IsOnline)
            {
                lock (mLock)
                {
                    mProjects.Clear();
                    mGroups.Clear();
                    mFrames.Clear();

                    mTempDeletedProjectIDs.Clear();
                    mTempDeletedGroupIDs.Clear();
                    mTempDeletedFrameGUIDs.Clear();
                }
            }
        }



        /// <summary>
        /// Frees the lister if the database is deleted
        /// </summary>
        private void HandleImageDBDeleted(ImageDB database)
        {
            // Only the lister's own database counts.
            if (database == Database)
                DatabaseDeleted?.Invoke();
        }



        /// <summary>
        /// Flags items for deletion but does not yet notify others to keep the items unavailable
        /// </summary>
        /// <param name="projectIDs">The IDs of the projects to be deleted</param>
        /// <param name="groupIDs">The IDs of the groups to be deleted</param>
        /// <param name="frames">The IDs of the frames to be deleted</param>
        private void PrepareDelete(List<int> projectIDs, List<int> groupIDs, List<(Guid FrameGuid, int FrameId)> frames)
        {
            // The deletion notice is posted before the delete runs, so subscribers drop the items
            // at once while the flags make every getter skip them or return null. The flags are
            // lists and List.Remove drops one occurrence, so an ID flagged by two overlapping
            // deletes stays hidden until both have finished or been cancelled.
            if (projectIDs != null) mTempDeletedProjectIDs.AddRange(projectIDs);
            if (groupIDs != null) mTempDeletedGroupIDs.AddRange(groupIDs);
            if (frames != null) mTempDeletedFrameGUIDs.AddRange(frames.Select(f => f.FrameGuid));
            Context.Post(() => Deleted(projectIDs, groupIDs, frames));
        }



        /// <summary>
        /// Restores items that were deleted
        /// </summary>
        /// <param name="projectIDs">The IDs of the projects not to be deleted</param>
        /// <param name="groupIDs">The IDs of the groups not to be deleted</param>
        /// <param name="frames">The IDs of the frames not to be deleted</param>
        private void CancelDelete(List<int> projectIDs, List<int> groupIDs, List<(Guid FrameGuid, int FrameId)> frames)
        {
            if (projectIDs != null) projectIDs.ForEach(i => mTempDeletedProjectIDs.Remove(i));
            if (groupIDs != null) groupIDs.ForEach(i => mTempDeletedGroupIDs.Remove(i));
            if (frames != null) frames.ForEach(i => mTempDeletedFrameGUIDs.Remove(i.FrameGuid));
            // Counters the already posted deletion notice by announcing the items as added again.
            // FramesAdded receives each frame's GUID with its frame ID as the second element here.
            Context.Post(() => Added(projectIDs, groupIDs, frames));
        }



        /// <summary>
        /// Removes items that were deleted from the temporary caches
        /// </summary>
        /// <param name="projectIDs">The IDs of the projects deleted</param>
        /// <param name="groupIDs">The IDs of the groups deleted</param>
        /// <param name="frames">The IDs of the frames deleted</param>
        private void FulfilDelete(List<int> projectIDs, List<int> groupIDs, List<(Guid FrameGuid, int FrameId)> frames)
        {
            if (projectIDs != null) projectIDs.ForEach(i => mTempDeletedProjectIDs.Remove(i));
            if (groupIDs != null) groupIDs.ForEach(i => mTempDeletedGroupIDs.Remove(i));
            if (frames != null) frames.ForEach(i => mTempDeletedFrameGUIDs.Remove(i.FrameGuid));
        }



        /// <summary>
        /// Call this function when an experiment is on the list
        /// </summary>
        /// <param name="guid">The guid of the experiment</param>
        public void NotifyExperimentCreated(Guid guid)
        {
            Context.Post(() => ExperimentCreated?.Invoke(guid));
        }



        /// <summary>
        /// Inform others about an experiment was deleted
        /// </summary>
        /// <param name="guid">The GUID of the experiment</param>
        private void NotifyExperimentDeleted(Guid guid)
        {
            Context.Post(() => ExperimentDeleted?.Invoke(guid));
        }



        /// <summary>
        /// Lets all anonymous registrants know about items that were added
        /// </summary>
        /// <param name="newProjectIDs">IDs of the projects</param>
        /// <param name="newGroupIDs">IDs of the groups</param>
        /// <param name="newFrames">IDs of the frames</param>
        public void NotifyAdded(List<int> newProjectIDs, List<int> newGroupIDs, List<(Guid FrameGuid, int NewGroupId)> newFrames)
        {
            // Both notices go out in a single post, so ContentChanged follows the added events.
            Context.Post(() =>
            {
                Added(newProjectIDs, newGroupIDs, newFrames);
                ContentChanged?.Invoke();
            });
        }



        /// <summary>
        /// Lets all anonymous registrants know about items that were deleted
        /// </summary>
        /// <param name="newProjectIDs">IDs of the projects</param>
        /// <param name="newGroupIDs">IDs of the groups</param>
        /// <param name="newFrames">IDs of the frames</param>
        public void NotifyDeleted(List<int> projectIDs, List<int> groupIDs, List<(Guid FrameGuid, int FrameId)> frames)
        {
            Context.Post(() =>
            {
                Deleted(projectIDs, groupIDs, frames);
                ContentChanged?.Invoke();
            });
        }



        // Singleton database listers
        private static readonly Dictionary<ImageDB, ModelDatabaseLister> _databaseListers = new Dictionary<ImageDB, ModelDatabaseLister>();

        private static readonly ModelDatabaseLister _dummyLister = new ModelDatabaseLister(new ImageDB(string.Empty));



        /// <summary>
        /// Gets the lister for a database
        /// </summary>
        /// <param name="imageDB"></param>
        /// <returns></returns>
        public static ModelDatabaseLister ListerForDatabase(ImageDB database)
        {
            // projects may be contained in more than one list (and for things like deleting them conflicts might occur)
            // So, synchronize all run-time models. Also, we may need the lister when the mDatabase is setup,
            // we cannot process latency and make the baseline Close reference go from "null" to "something" some time later
            if (database == null) return null;

            ModelDatabaseLister lister;
            lock (_databaseListers)
            {
                // There is one lister per database, so every list shows the same model objects and
                // deletions stay consistent across lists.
                if (!_databaseListers.TryGetValue(database, out lister))
                {
                    lister = new ModelDatabaseLister(database);
                    _databaseListers[database] = lister;

                    database.Deleted += d =>
                    {
                        lock (_databaseListers)
                            if (_databaseListers.TryGetValue(d, out var l))
                            {
                                // Runs when the database raises Deleted. The lister is unhooked
                                // from the database and dropped from the map, so a later
                                // ListerForDatabase call for the same database builds a fresh
                                // lister with empty caches.
                                l.Dispose();
                                _databaseListers.Remove(d);
                            }
                    };
                }
            }

            return lister;
        }


        /// <summary>
        /// The numbers must match ImageDB.ProjectGroupError, because errors are cast straight into
        /// this type.
        /// </summary>
        public enum Errors
        {
            Success = 0,
            None = Success,

            NotFound = 1,
            NameExists = 2,
            NameTooLong = 3,
            NameInvalid = 4,

            Unspecified = 5
        }



        #endregion
    }
}
