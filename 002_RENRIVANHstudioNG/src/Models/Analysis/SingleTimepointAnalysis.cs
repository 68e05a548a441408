/*
 * Base of analyses that look at a single timepoint. Setup builds one dataset per treatment and
 * then analyses all of them at the chosen timepoint, and updates re-analyse the existing datasets
 * the same way. AnalysedTimepoint re-derives the timepoint from the experiment's frames on every
 * read. Saving and loading use an element named after the analysis type, carrying the revision and
 * TimeIndexToAnalyze.
 */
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
    /// Analysis of one timepoint with one dataset per treatment, e.g. a cell count.
    /// </summary>
    public abstract class SingleTimepointAnalysis : AnalysisBase
    {
        /// <summary>
        /// Index of the timepoint to analyse. When the experiment has no such timepoint, the first
        /// one is used.
        /// </summary>
        public int TimeIndexToAnalyze { get; set; } = 1;

        protected SingleTimepointAnalysis(AnalysisType type, IFrameAnalysisProvider frameAnalysis) : base(type, frameAnalysis)
        {
        }

        /// <summary>
        /// The timepoint that is analysed, or null for an experiment without frames.
        /// </summary>
        public Timepoint? AnalysedTimepoint
        {
            get
            {
                // Recomputed from all frames on each get, so it follows frames added to the
                // experiment.
                var timeline = Timeline.CreateFromFrames(Experiment.Data.AllFrames).TimePoints.OrderBy(t => t.Index).ToList();
                if (!timeline.Any())
                {
                    return null;
                }
                // For example, indices 0, 1 and 2 with TimeIndexToAnalyze 5 select index 0, the
                // lowest.
                return timeline.Any(t => t.Index == TimeIndexToAnalyze) ? timeline.First(t => t.Index == TimeIndexToAnalyze) : timeline.First();
            }
        }

        protected override void SetupNewInternal(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
        {
            var progGen = new ProgressGenerator(progress);
            // Dataset creation reports progress up to 10 and the analysis up to 100; the treatment
            // datasets must exist before they are analysed.
            CreateTreatmentDatasets(Experiment, cancel, progGen.ObserveTo(10).NewTokenProgress());
            Analyse(cancel, progGen.ObserveTo(100).NewTokenProgress(), oldDatasets);
        }

        protected override void UpdateDatasetsInternal(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // The current datasets are passed as the old ones, copied into a list first.
            Analyse(cancel, progress, mDatasets.ToList());
        }

        private void Analyse(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
        {
            var timepoint = AnalysedTimepoint;
            // Without frames the timeline is empty, so the datasets are analysed with no
            // timepoint.
            var timeline = timepoint.HasValue ? new List<Timepoint> { timepoint.Value } : new List<Timepoint>();
            AnalyseDatasets(timeline, cancel, progress, oldDatasets);
        }

        /// <summary>
        /// For example, the SingleMorphology type gives "SingleMorphologyAnalysis"; saving and
        /// loading share this name, so renaming the type stops files saved under the old name from
        /// loading.
        /// </summary>
        private string ElementName => AnalysisType.ToString() + "Analysis";

        protected override void SaveToXml(XmlReader reader, XmlWriter writer, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            writer.WriteStartElement(ElementName);
            writer.WriteAttribute("Revision", 1);
            writer.WriteAttribute("TimeIndexToAnalyze", TimeIndexToAnalyze);
            SaveDatasetsToXml(writer, cancel, new IntProgress(progress));
            SaveValidation(writer);
            writer.WriteEndElement();
        }

        protected override void LoadFromXml(XmlReader reader, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var progGen = new ProgressGenerator(progress);
            var xml = new XmlDocument();
            xml.Load(reader);
            // SelectSingleNode on the document matches only a root element of this name, so a file
            // of another analysis type is refused.
            XmlNode analysis = xml.SelectSingleNode(ElementName);
            if (analysis == null)
            {
                throw new NotSupportedException("Unsupported analysis");
            }
            LoadRevision = analysis.GetAttributeInt("Revision") ?? 1;
            if (LoadRevision != 1)
            {
                throw new NotSupportedException("Unknown revision");
            }
            // A missing attribute falls back to 1, the property's default.
            TimeIndexToAnalyze = analysis.GetAttributeInt("TimeIndexToAnalyze") ?? 1;
            LoadValidation(analysis);
            LoadDatasetsFromXml(analysis, true, cancel, progGen.ObserveTo(95).NewIntProgress());
        }
    }
}
