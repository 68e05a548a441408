using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageDatabase;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Base class for the segmentation and tracking analysis view models.
    /// </summary>
    /// <remarks>Contains support for reading XML analysis files, managing source frames and their experiments, and fetching segmentation results.</remarks>
    public abstract class DataAnalysis : IDisposable
    {
        #region Interface

        public event Action<bool/*Removed*/> SourceFramesListChanged;
        public event Action UpdateRequiredChanged;
        public event Action<bool> HasUnsavedChangesChanged;

        public string Name
        {
            get { return mName; }
            set
            {
                if (mName != value)
                {
                    mName = value;
                    HasUnsavedChanges = true;
                }
            }
        }
        public virtual List<DataAnalysisFrame> SourceFrames { get { return mFrames; } }
        public virtual int NbrOfSourceFrames { get { return mFrames.Count; } }
        public IEnumerable<ModelFrame> IncludedSourceFrames { get { return mFrames.Where(f => f.Included).Select(f => f.Frame); } }

        /// <summary>
        /// Flag indicating that the Estimator should not be called unless UpdateRequired is false.
        /// </summary>
        public virtual bool UpdateRequired
        {
            get { return mUpdateRequired; }
            protected set
            {
                if (mUpdateRequired != value)
                {
                    mUpdateRequired = value;

                    // Clearing UpdateRequired also resets mHasChangedFrames. Only a change of
                    // value posts UpdateRequiredChanged, and handlers should read UpdateRequired
                    // rather than assume its state.
                    if (!mUpdateRequired)
                        mHasChangedFrames = false;

                    // update update required flag on calling contex
                    Callback(() => { UpdateRequiredChanged?.Invoke(); });
                }
            }
        }

        /// <summary>
        /// With no frames, Min and Max over non-nullable DateTime throw InvalidOperationException,
        /// so these are only valid while at least one frame is present.
        /// </summary>
        public DateTime EarlistFrameDate { get { return AllFrames.Min(f => f.Frame.CreateDateTime); } }
        public DateTime LatestFrameDate { get { return AllFrames.Max(f => f.Frame.CreateDateTime); } }

        public bool HasUnsavedChanges
        {
            get { return mHasUnsavedChanges; }
            set
            {
                if (mHasUnsavedChanges != value)
                {
                    mHasUnsavedChanges = value;
                    // The posted lambda reads the field when it runs, not when it is set. If the
                    // flag goes true and then false before the context runs, both notifications
                    // report false.
                    Callback(() => { HasUnsavedChangesChanged?.Invoke(mHasUnsavedChanges); });
                }
            }
        }
        public List<string> LoadWarningMessages { get { return mLoadWarningMessages; } }
        #endregion

        #region Constructor/finalizer
        /// <param name="database">The database for the contained frames. On editing changes, the database will be marked dirty for the frames added/removed.</param>
        /// <param name="segmentationStore">The shared data model for common segmentation results for the source frames in the analysis.</param>
        /// <param name="context">The caller's synchronization context to which all callbacks will be posted.</param>
        public DataAnalysis(ImageDB database, SegmentationStore segmentationStore, SynchronizationContext context)
        {
            mSyncContext = context;

            mDatabase = database;
            mDatabaseLister = ModelDatabaseLister.ListerForDatabase(mDatabase);
            mSegmentationStore = segmentationStore;

            // frame delete notifications don't require us to reload anything, nothing changes what do the remaning frames.
            mDatabaseLister.FramesDeleted += HandleFramesDeleted;


            // for these analyses, we almost always need the database open
            mDatabaseHandle = mDatabase.Open(useCache: true);
        }

        public virtual void Dispose()
        {
            mDatabaseLister.FramesDeleted -= HandleFramesDeleted;

            // close any remaianing experiments
            mExperimentHandles.ForEach(h => h.Key.Storage.Close(h.Value));
            mExperimentHandles.Clear();

            // clean up all frame objects that might have sources to both callers and the DB lister
            foreach (var frame in mFrames)
            {
                frame.PropertyChanged -= HandleFramePropertyChanged;
                frame.Dispose();
            }

            // close the database for our handle
            mDatabase.Close(mDatabaseHandle);
            // Name may still be null here if it was never set.
            Console.WriteLine("Disposed analysis \"" + Name + "\"");
        }

        #endregion

        #region Adding/removing frames
        /// <summary>
        /// Entry points from the derived classes for adding frames to the Estimator.
        /// </summary>
        /// <remarks>
        /// Add one or more new frames to the estimator. Frames already handled are ignored.
        /// </remarks>
        public virtual void AddFrames(IEnumerable<ModelFrame> frames)
        {
            List<DataAnalysisFrame> addedFrames = new List<DataAnalysisFrame>();

            foreach (ModelFrame frame in frames)
            {
                var added = AddFrameInternal(frame);
                if (added != null)
                    addedFrames.Add(added);
            }

            // This runs even when nothing was accepted, and the dirty flags and notifications are
            // still raised with an empty list.
            OnFramesAdded(addedFrames);

            HasUnsavedChanges = true;
            mHasChangedFrames = true;
            NotifySourceFramesListChanged(false);
            UpdateRequired = true;
        }

        /// <summary>
        /// Removes a single frame from the analysis.
        /// </summary>
        public virtual void RemoveFrame(ModelFrame frame)
        {
            var ourFrame = mFrames.FirstOrDefault(f => f.Frame == frame);
            if (ourFrame != null)
            {
                // Overrides run before removal, so the frame is still in mFrames and not yet
                // disposed.
                OnFramesRemoved(ourFrame.InList());
                mFrames.Remove(ourFrame);
                ourFrame.PropertyChanged -= HandleFramePropertyChanged;
                ourFrame.Dispose();

                HasUnsavedChanges = true;
                mHasChangedFrames = true;
                NotifySourceFramesListChanged(true);
                UpdateRequired = true;
            }
        }

        /// <summary>
        /// Remove multiple frames at one, the main code path for removing frames
        /// </summary>
        public virtual void RemoveFrames(IEnumerable<ModelFrame> frames)
        {
            List<DataAnalysisFrame> framesToRemove = new List<DataAnalysisFrame>();
            foreach (var frame in frames)
            {
                var ourFrame = mFrames.FirstOrDefault(f => f.Frame == frame);
                if (ourFrame != null)
                {
                    framesToRemove.Add(ourFrame);
                }
            }

            // Unlike AddFrames, no flags or notifications change when none of the given frames is
            // in the analysis.
            if (framesToRemove.Count > 0)
            {
                OnFramesRemoved(framesToRemove);

                foreach (DataAnalysisFrame frame in framesToRemove)
                {
                    mFrames.Remove(frame);
                    frame.PropertyChanged -= HandleFramePropertyChanged;
                    frame.Dispose();
                }

                HasUnsavedChanges = true;
                mHasChangedFrames = true;
                NotifySourceFramesListChanged(true);
                UpdateRequired = true;
            }
        }

        public virtual void RemoveAllFrames()
        {
            if (mFrames.Count > 0)
            {
                // The live list is passed and cleared right afterwards, so overrides must not keep
                // or modify the sequence.
                OnFramesRemoved(mFrames);

                foreach (var frame in mFrames)
                {
                    frame.PropertyChanged -= HandleFramePropertyChanged;
                    frame.Dispose();
                }
                mFrames.Clear();

                HasUnsavedChanges = true;
                mHasChangedFrames = true;
                NotifySourceFramesListChanged(true);
                UpdateRequired = true;
            }
        }

        public virtual IEnumerable<ModelFrame> GetAllFrames()
        {
            // The result is lazy, so enumerating it later reflects subsequent adds and removals.
            return mFrames.Select(d => d.Frame);
        }

        #endregion

        #region Saving/loading/reverting
        /// <summary>
        /// Overridden by concrete estimator classes
        /// </summary>
        public virtual void Save(string filePath) { }

        /// <summary>
        /// Overridden by estimator concrete classes
        /// </summary>
        public virtual void Revert(string filePath, CancellationToken cancel, IProgress<ProgressToken> progress) { }
        #endregion

        #region Table management

        public SegmentationResult GetSegmentation(ModelFrame frame, SegmentationUserSettings settings)
        {
            return mSegmentationStore.GetSegmentation(frame, settings);
        }

        #endregion

        /// <summary>
        /// Helper for getting the database GUID from an xml file that is an analysis.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>The database GUID is found. empty otherwise.</returns>
        static public Guid GetDatabaseGuid(string filePath)
        {
            Guid db = Guid.Empty;
            try
            {
                using (XmlTextReader textReader = new XmlTextReader(filePath))
                {
                    // A null XmlResolver stops external DTDs and entities from being fetched while
                    // loading.
                    textReader.XmlResolver = null;
                    XmlDocument estimatorFile = new XmlDocument();
                    estimatorFile.Load(textReader);

                    XmlNode estimatorNode = null;

                    // The root element names are tried in this order. An unreadable file, an
                    // unknown root, or a missing or malformed Database attribute all give
                    // Guid.Empty, because any exception is swallowed.
                    if (estimatorNode == null)
                        estimatorNode = estimatorFile.SelectSingleNode("PopulationAnalysis");

                    if (estimatorNode == null)
                        estimatorNode = estimatorFile.SelectSingleNode("TrackingAnalysis");

                    if (estimatorNode == null)
                        estimatorNode = estimatorFile.SelectSingleNode("CellCountAnalysis");

                    if (estimatorNode != null)
                    {
                        if (estimatorNode.Attributes.GetNamedItem("Database") != null)
                        {
                            if (!Guid.TryParse(estimatorNode.Attributes.GetNamedItem("Database").Value, out db))
                                db = Guid.Empty;
                        }
                    }
                    textReader.Close();
                }
            }
            catch { }

            return db;
        }

        #region Implementation

        /// <summary>
        /// Adds a frame to the estimator work container.
        /// The frame is only added if it belongs to the analysis database, has holographic and segmentation data, and is not already in the list.
        /// Does not register or notify the caller that a list update is required - that's SOP for clients.
        /// </summary>
        /// <param name="frame">The frame to add</param>
        /// <returns>The frame that was added, null if no frame was added</returns>
        protected virtual DataAnalysisFrame AddFrameInternal(ModelFrame frame)
        {
            // Rejected frames, whether null, from another database, lacking holographic or
            // segmentation data, or duplicates, give null. Callers set the dirty flags and notify.
            if (frame != null)
            {
                if (frame.Database.GUID == mDatabase.GUID)
                {
                    if (frame.HasHolographic && frame.HasSegmentation)
                    {
                        if (!HasSourceFrame(frame))
                        {
                            var added = new DataAnalysisFrame(frame);
                            added.PropertyChanged += HandleFramePropertyChanged;
                            mFrames.Add(added);
                            return added;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks whether the frame is already among the source frames
        /// </summary>
        protected bool HasSourceFrame(ModelFrame frame)
        {
            if (frame != null)
            {
                if (mFrames.FirstOrDefault(f => f.Frame == frame) != null)
                {
                    return true;
                }
            }

            return false;
        }

        protected void HandleFramePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This drops late events from frames already removed.
            if (mFrames.Contains(sender))
            {
                OnFramePropertyChanged(sender as DataAnalysisFrame, e);
            }
        }

        /// <summary>
        /// Open/close experiments based on status of the listed frames
        /// </summary>
        protected void OpenCloseExperiments()
        {
            // open experiments that are not in our list
            var allFrames = GetAllFrames().ToList();

            foreach (var frame in allFrames)
            {
                var guid = frame.Group.Project.ExperimentGuid;
                if (guid != Guid.Empty)
                {
                    // we can only open existing experiments
                    var experiment = mDatabaseLister.GetExperiment(guid);
                    if (experiment != null)
                    {
                        // is experiment already open?
                        if (!mExperimentHandles.TryGetValue(experiment, out int handle))
                        {
                            // no, open it then
                            handle = experiment.Storage.Open();
                            mExperimentHandles[experiment] = handle;

                            // A failed open is still recorded, so it is not retried while the
                            // experiment stays referenced.
                            if (handle < 0)
                            {
                                Console.WriteLine("DataAnalysis: Failed to open experiment");
                            }
                        }
                    }
                }
            }

            // close experiments no longer referred to... dupes the list so we can delete while enumerating.
            foreach (var experiment in mExperimentHandles.Keys.ToList())
            {
                if (!allFrames.Any(f => f.Group.Project.ExperimentGuid == experiment.GUID))
                {
                    experiment.Storage.Close(mExperimentHandles[experiment]);
                    mExperimentHandles.Remove(experiment);
                }
            }
        }

        /// <summary>
        /// Helper to centralizes handling of change state flag on frames add/removal and related
        /// </summary>
        protected void NotifySourceFramesListChanged(bool remove)
        {
            // Experiments are opened and closed synchronously before the posted notification, so
            // handlers see experiment state that matches the frame list.
            OpenCloseExperiments();

            Callback(() => { SourceFramesListChanged?.Invoke(remove); });
        }

        /// <summary>
        /// Convenience function for making function calls on the calling synchornization context (very often ths is the UI's synchornization context)
        /// </summary>
        protected void Callback(Action d)
        {
            // Post is asynchronous, so every callback runs later on the caller's context, after
            // the current call has returned. mSyncContext must not be null.
            mSyncContext.Post((_) => { d(); }, null);
        }

        /// <summary>
        /// Called when frames were added to the collection
        /// </summary>
        protected virtual void OnFramesAdded(IEnumerable<DataAnalysisFrame> frames)
        { }

        /// <summary>
        /// Called when frames is removed from the analysis
        /// </summary>
        protected virtual void OnFramesRemoved(IEnumerable<DataAnalysisFrame> frames)
        { }

        /// <summary>
        /// Called when frames was detected removed from database
        /// </summary>
        protected virtual void OnFramesDeleted(List<Guid> guids)
        { }

        /// <summary>
        /// Called when frame property changed, sync derived, etc.
        /// </summary>
        protected virtual void OnFramePropertyChanged(DataAnalysisFrame frame, PropertyChangedEventArgs e)
        { }

        void HandleFramesDeleted(List<(Guid frameGuid, int newGroupID)> frames)
        {
            List<ModelFrame> framesToRemove = new List<ModelFrame>();
            foreach (var guid in frames)
            {
                var ourFrame = mFrames.FirstOrDefault(f => f.Frame.GUID == guid.frameGuid);
                if (ourFrame != null)
                    framesToRemove.Add(ourFrame.Frame);       // RemoveFrames expects ModelFrames
            }

            RemoveFrames(framesToRemove);

            var guids = frames.Select(f => f.Item1).ToList();
            // This gets every deleted GUID, including frames that were never in this analysis.
            // RemoveFrames with an empty list does nothing.
            OnFramesDeleted(guids);
        }

        /// <summary>
        /// Helper to parse the databse from xml, or return the current one on error.
        /// </summary>
        protected static ImageDB GetDatabaseFromXmlNodeAttribute(XmlNode node)
        {
            ImageDB database = null;

            Guid id = Guid.Empty;
            if (node.Attributes.GetNamedItem("Database") != null)
            {
                if (!Guid.TryParse(node.Attributes.GetNamedItem("Database").Value, out id))
                    id = Guid.Empty;
            }

            if (id != Guid.Empty)
                database = DatabaseHandler.Instance.GetKnownDatabases().FirstOrDefault(d => d.GUID == id);

            // The current database is used when the attribute is missing, malformed, or names an
            // unknown database.
            if(database == null)
                database = DatabaseHandler.Instance.Current;

            return database;
        }

        #endregion

        #region Implementation data

        /// <summary>
        /// The caller's synchronization context, to which all callbacks are posted.
        /// </summary>
        readonly protected SynchronizationContext mSyncContext;

        /// <summary>
        /// Name of the analysis.
        /// </summary>
        protected string mName;

        /// <summary>
        /// The database for the contained frames
        /// </summary>
        protected ImageDB mDatabase;
        protected int mDatabaseHandle = -1;
        protected ModelDatabaseLister mDatabaseLister;
        protected SegmentationStore mSegmentationStore;
        protected List<DataAnalysisFrame> mFrames = new List<DataAnalysisFrame>();
        /// <summary>
        /// There is one handle per experiment, shared by all frames whose project refers to it.
        /// </summary>
        protected Dictionary<Experiment, int> mExperimentHandles = new Dictionary<Experiment, int>();

        protected bool mUpdateRequired;
        protected Guid mSegmentationCacheHandle;

        protected bool mHasUnsavedChanges;
        protected List<string> mLoadWarningMessages = new List<string>();

        /// <summary>
        /// Set by every add or remove, and reset when UpdateRequired becomes false.
        /// </summary>
        protected bool mHasChangedFrames = false;

        /// <summary>
        /// all the frames, source and incoming
        /// </summary>
        protected IEnumerable<DataAnalysisFrame> AllFrames { get { return mFrames; } }

        /// <summary>
        /// all the ModelFrames, source and incoming
        /// </summary>
        protected IEnumerable<ModelFrame> AllModelFrames { get { return AllFrames.Select(f => f.Frame); } }

        /// <summary>
        /// the source frames that have the inclusion flag set
        /// </summary>
        protected IEnumerable<DataAnalysisFrame> IncludedFrames { get { return mFrames.Where(f => f.Included); } }

        /// <summary>
        /// the model frames within the source frames nad that have the frame inclusion flag set
        /// </summary>
        protected IEnumerable<ModelFrame> IncludedModelFrames { get { return IncludedFrames.Select(f => f.Frame); } }
        #endregion
    }
}
