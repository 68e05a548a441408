using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// Analysis over the experiment's timeline, optionally on every Xth timepoint only, with one
    /// dataset per group of wells.
    /// </summary>
    public abstract class TimeseriesAnalysis : AnalysisBase
    {
        int mEveryXTimepoint = 1;
        /// <summary>
        /// 1 analyses every timepoint, 2 every second one, and so on. The first and the last
        /// timepoint are always analysed.
        /// </summary>
        public int EveryXTimepoint { get => mEveryXTimepoint; set => mEveryXTimepoint = Math.Max(1, value); }

        /// <summary>
        /// The timepoints the datasets are analysed at, in index order.
        /// </summary>
        public List<Timepoint> AnalysisTimeline { get; private set; } = new List<Timepoint>();

        protected TimeseriesAnalysis(AnalysisType type, IFrameAnalysisProvider frameAnalysis) : base(type, frameAnalysis)
        {
        }

        protected abstract void HandleTreatmentsChangedInternal(Experiment experiment, IProgress<ProgressToken> progress);

        /// <summary>
        /// Analyses every dataset along the analysis timeline.
        /// </summary>
        protected void Analyse(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
        {
            AnalysisTimeline = CreateAnalysisTimeline(Experiment.Data.AllFrames);
            AnalyseDatasets(AnalysisTimeline, cancel, progress, oldDatasets);
        }

        /// <summary>
        /// Every Xth timepoint of the frames' timeline, always with the first and the last. For
        /// example, 7 timepoints with X = 3 give the 1st, 4th and 7th.
        /// </summary>
        public List<Timepoint> CreateAnalysisTimeline(IEnumerable<ExperimentFrame> frames)
        {
            var timeline = Timeline.CreateFromFrames(frames).TimePoints.OrderBy(t => t.Index).ToList();
            var result = new List<Timepoint>();
            for (int i = 0; i < timeline.Count; i++)
            {
                if (i % EveryXTimepoint == 0 || i == timeline.Count - 1)
                {
                    result.Add(timeline[i]);
                }
            }
            return result;
        }

        protected override void UpdateDatasetsInternal(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            Analyse(cancel, progress, mDatasets.ToList());
        }

        protected override void PostLoadProcessing(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // The timeline is rebuilt from the loaded data points.
            AnalysisTimeline = mDatasets.SelectMany(d => d.GetTimeline())
                .GroupBy(t => t.Index).Select(g => g.First()).OrderBy(t => t.Index).ToList();
            base.PostLoadProcessing(cancel, progress);
        }
    }
}
