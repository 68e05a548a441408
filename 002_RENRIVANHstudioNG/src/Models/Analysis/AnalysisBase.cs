using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// Base of every guided assay analysis: one experiment, a list of datasets built from its
    /// frames, and the user's per-frame validation (include flag and threshold offset). Subclasses
    /// build the datasets and read and write their own XML.
    /// </summary>
    public abstract class AnalysisBase : NotifyPropertyBase, IDisposable
    {
        protected IFrameAnalysisProvider mFrameAnalysisProvider;
        protected List<IDataset> mDatasets = new List<IDataset>();
        protected Dictionary<Guid, FrameValidation> mValidation = new Dictionary<Guid, FrameValidation>();

        public AnalysisType AnalysisType { get; }

        public Experiment Experiment { get; private set; }

        public List<IDataset> Datasets => mDatasets;

        /// <summary>
        /// The provider the frame data comes from. Callers use it to re-run a frame with the
        /// settings the analysis used.
        /// </summary>
        public IFrameAnalysisProvider FrameAnalysisProvide => mFrameAnalysisProvider;

        bool mIsPreview;
        public bool IsPreview { get => mIsPreview; set => SetProperty(ref mIsPreview, value); }

        /// <summary>
        /// When set, frames the capture marked as bad images start out excluded.
        /// </summary>
        public bool UseBadImagesCache { get; set; } = true;

        /// <summary>
        /// When set, frame results cached in the database are used instead of a new segmentation.
        /// </summary>
        public bool UseResultsCache { get; set; } = true;

        /// <summary>
        /// Frames that old datasets held with different settings in different datasets. Set by
        /// SetupNew; the first setting met is used.
        /// </summary>
        public int NumSetupFrameConflicts { get; protected set; }

        public bool HasUnsavedChanges { get; set; }

        /// <summary>
        /// Revision of the stored XML this analysis was loaded from.
        /// </summary>
        public int LoadRevision { get; protected set; }

        protected AnalysisBase(AnalysisType type, IFrameAnalysisProvider frameAnalysis)
        {
            AnalysisType = type;
            mFrameAnalysisProvider = frameAnalysis;
        }

        public virtual void Dispose()
        {
            mDatasets.Clear();
        }

        public void AddExperiment(Experiment experiment, IProgress<ProgressToken> progress = null)
        {
            Experiment = experiment;
            new ProgressGenerator(progress).Report(100);
        }

        /// <summary>
        /// Builds the datasets from the experiment and analyses them. Settings and inclusion of
        /// frames found in oldDatasets are taken over.
        /// </summary>
        public void SetupNew(CancellationToken cancel, IProgress<ProgressToken> progress = null, ICollection<IDataset> oldDatasets = null)
        {
            NumSetupFrameConflicts = 0;
            if (oldDatasets != null)
            {
                TakeOverValidation(oldDatasets);
            }
            SetupNewInternal(cancel, progress, oldDatasets);
            HasUnsavedChanges = true;
        }

        protected abstract void SetupNewInternal(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets);

        /// <summary>
        /// Recalculates every dataset after the validation changed.
        /// </summary>
        public void UpdateDatasets(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            UpdateDatasetsInternal(cancel, progress);
            HasUnsavedChanges = true;
        }

        protected abstract void UpdateDatasetsInternal(CancellationToken cancel, IProgress<ProgressToken> progress);

        /// <summary>
        /// Every frame with the settings it was analysed with, each frame once.
        /// </summary>
        public IEnumerable<(ExperimentFrame, FrameAnalysisSettings)> GetUsedFrameSettings()
        {
            var seen = new HashSet<ExperimentFrame>();
            foreach (var frameData in mDatasets.OfType<DatasetBase>().SelectMany(d => d.AllFrameData))
            {
                if (frameData.Settings != null && seen.Add(frameData.Frame))
                {
                    yield return (frameData.Frame, frameData.Settings);
                }
            }
        }

        #region Datasets

        protected abstract IDataset CreateDataset();

        /// <summary>
        /// One dataset per treatment of the experiment, holding the frames of the treatment's
        /// wells.
        /// </summary>
        protected void CreateTreatmentDatasets(Experiment experiment, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);
            mDatasets.Clear();
            var frames = experiment.Data.AllFrames;
            foreach (var treatment in experiment.TreatmentList.Treatments)
            {
                cancel.ThrowIfCancellationRequested();
                var dataset = (DatasetBase)CreateDataset();
                dataset.Title = treatment.Title;
                dataset.SetFrames(frames.Where(f => treatment.WellIDs.Contains(f.Position.WellID)));
                mDatasets.Add(dataset);
            }
            pg.Report(100);
        }

        /// <summary>
        /// Analyses every dataset at the given timepoints.
        /// </summary>
        protected void AnalyseDatasets(IList<Timepoint> timeline, CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
        {
            var pg = new ProgressGenerator(progress);
            var datasets = mDatasets.OfType<DatasetBase>().ToList();
            int n = 0;
            foreach (var dataset in datasets)
            {
                cancel.ThrowIfCancellationRequested();
                n++;
                dataset.Analyse(timeline, cancel, pg.ObserveTo(100 * n / datasets.Count).NewTokenProgress(), oldDatasets);
            }
            pg.Report(100);
        }


        protected void SaveDatasetsToXml(XmlWriter writer, CancellationToken cancel, IProgress<int> progress)
        {
            var pg = new ProgressGenerator(progress);
            writer.WriteStartElement("Datasets");
            int n = 0;
            foreach (var dataset in mDatasets.OfType<DatasetBase>())
            {
                cancel.ThrowIfCancellationRequested();
                dataset.SaveToXml(writer);
                pg.Report(100 * ++n / mDatasets.Count);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// loadResults reads the stored frame results; without it only the datasets' frames are
        /// read and the analysis must run again.
        /// </summary>
        protected void LoadDatasetsFromXml(XmlNode node, bool loadResults, CancellationToken cancel, IProgress<int> progress)
        {
            var pg = new ProgressGenerator(progress);
            mDatasets.Clear();
            XmlNode datasets = node.SelectSingleNode("Datasets");
            if (datasets != null)
            {
                var nodes = datasets.SelectNodes("Dataset").Cast<XmlNode>().ToList();
                int n = 0;
                foreach (XmlNode datasetNode in nodes)
                {
                    cancel.ThrowIfCancellationRequested();
                    var dataset = (DatasetBase)CreateDataset();
                    dataset.LoadFromXml(datasetNode, Experiment, loadResults);
                    mDatasets.Add(dataset);
                    pg.Report(100 * ++n / nodes.Count);
                }
            }
            pg.Report(100);
        }

        #endregion

        #region Validation

        /// <summary>
        /// The user's choice for one frame. Frames without an entry use the defaults.
        /// </summary>
        public class FrameValidation
        {
            public bool Included = true;
            public int ThresholdOffset;
        }

        public FrameValidation GetValidation(ExperimentFrame frame)
        {
            if (!mValidation.TryGetValue(frame.Frame.GUID, out var validation))
            {
                validation = new FrameValidation { Included = !IsBadImage(frame) };
            }
            return validation;
        }

        public void SetValidation(ExperimentFrame frame, bool included, int thresholdOffset)
        {
            mValidation[frame.Frame.GUID] = new FrameValidation { Included = included, ThresholdOffset = thresholdOffset };
        }

        /// <summary>
        /// The capture stores a quality value per frame; with the cache in use, frames marked bad
        /// start out excluded.
        /// </summary>
        protected bool IsBadImage(ExperimentFrame frame)
        {
            return UseBadImagesCache && frame.Frame.QualityValue == (int)Utilities.ImageQuality.BAD;
        }

        private void TakeOverValidation(ICollection<IDataset> oldDatasets)
        {
            var settings = new Dictionary<Guid, FrameAnalysisSettings>();
            var conflicts = new HashSet<Guid>();
            foreach (var frameData in oldDatasets.OfType<DatasetBase>().SelectMany(d => d.AllFrameData))
            {
                var guid = frameData.Frame.Frame.GUID;
                if (!settings.TryGetValue(guid, out var first))
                {
                    settings[guid] = frameData.Settings;
                    mValidation[guid] = new FrameValidation { Included = frameData.Included, ThresholdOffset = frameData.Settings?.ManualThresholdOffset ?? 0 };
                }
                else if (first != null && frameData.Settings != null && !first.Identical(frameData.Settings))
                {
                    conflicts.Add(guid);
                }
            }
            mOldFrameSettings = settings;
            NumSetupFrameConflicts = conflicts.Count;
        }

        private Dictionary<Guid, FrameAnalysisSettings> mOldFrameSettings = new Dictionary<Guid, FrameAnalysisSettings>();

        /// <summary>
        /// The settings a frame is analysed with: taken over from an older result, or the
        /// provider's defaults, with the user's threshold offset.
        /// </summary>
        public FrameAnalysisSettings GetFrameSettings(ExperimentFrame frame)
        {
            FrameAnalysisSettings settings;
            if (mOldFrameSettings.TryGetValue(frame.Frame.GUID, out var old) && old != null)
            {
                settings = old.Copy();
            }
            else
            {
                settings = mFrameAnalysisProvider.GetDefaultSettings(frame.Frame);
            }
            settings.ManualThresholdOffset = GetValidation(frame).ThresholdOffset;
            return settings;
        }

        protected void SaveValidation(XmlWriter writer)
        {
            writer.WriteStartElement("Validation");
            foreach (var item in mValidation)
            {
                writer.WriteStartElement("Frame");
                writer.WriteAttribute("GUID", item.Key);
                writer.WriteAttribute("Included", item.Value.Included);
                writer.WriteAttribute("ThresholdOffset", item.Value.ThresholdOffset);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        protected void LoadValidation(XmlNode node)
        {
            mValidation.Clear();
            XmlNode validation = node.SelectSingleNode("Validation");
            if (validation == null)
            {
                return;
            }
            foreach (XmlNode frame in validation.SelectNodes("Frame"))
            {
                Guid? guid = frame.GetAttributeGuid("GUID");
                if (guid.HasValue)
                {
                    mValidation[guid.Value] = new FrameValidation
                    {
                        Included = frame.GetAttributeBool("Included") ?? true,
                        ThresholdOffset = frame.GetAttributeInt("ThresholdOffset") ?? 0
                    };
                }
            }
        }

        #endregion

        #region Loading and Saving

        /// <summary>
        /// Writes the analysis. reader gives the previously stored XML, or null.
        /// </summary>
        public void Save(XmlReader reader, XmlWriter writer, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            SaveToXml(reader, writer, cancel, progress);
            HasUnsavedChanges = false;
        }

        public void Load(XmlReader reader, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);
            LoadFromXml(reader, cancel, pg.ObserveTo(80).NewTokenProgress());
            PostLoadProcessing(cancel, pg.ObserveTo(100).NewTokenProgress());
        }

        protected abstract void SaveToXml(XmlReader reader, XmlWriter writer, CancellationToken cancel, IProgress<ProgressToken> progress);

        protected abstract void LoadFromXml(XmlReader reader, CancellationToken cancel, IProgress<ProgressToken> progress);

        protected virtual void PostLoadProcessing(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            new ProgressGenerator(progress).Report(100);
        }

        #endregion
    }
}
