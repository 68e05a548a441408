/*
 * Creates the guided assay analyses, picks the default analysis for an experiment's assay, and
 * checks whether an experiment has the data a given analysis type needs. Every analysis it creates
 * shares the one frame analysis provider it was given. The availability check adds one flag for
 * each unmet requirement, so a single result can report several problems.
 */
using System.Linq;
using RENRIVAN.HstudioNG.Models.Analysis.CellCount;
using RENRIVAN.HstudioNG.Models.Analysis.CellQC;
using RENRIVAN.HstudioNG.Models.Analysis.DoseResponse;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Analysis.ImmuneCellActivation;
using RENRIVAN.HstudioNG.Models.Analysis.Motility;
using RENRIVAN.HstudioNG.Models.Analysis.Proliferation;
using RENRIVAN.HstudioNG.Models.Analysis.SingleMorphology;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// Creates the guided assay analyses, all on the same frame analysis provider.
    /// </summary>
    public class AnalysisFactory : IAnalysisFactory
    {
        /// <summary>
        /// Handed to every analysis this factory creates.
        /// </summary>
        private readonly IFrameAnalysisProvider mFrameAnalysis;

        public AnalysisFactory(IFrameAnalysisProvider frameAnalysis)
        {
            mFrameAnalysis = frameAnalysis;
        }

        /// <summary>
        /// Null for None and Unknown.
        /// </summary>
        public AnalysisBase CreateAnalysis(AnalysisType type)
        {
            // Each call returns a new instance.
            switch (type)
            {
                case AnalysisType.Proliferation:
                    return new ProliferationAnalysis(mFrameAnalysis);
                case AnalysisType.Motility:
                    return new MotilityAnalysis(mFrameAnalysis);
                case AnalysisType.CellQC:
                    return new CellQCAnalysis(mFrameAnalysis);
                case AnalysisType.DoseResponse:
                    return new DoseResponseAnalysis(mFrameAnalysis);
                case AnalysisType.CellCount:
                    return new CellCountAnalysis(mFrameAnalysis);
                case AnalysisType.SingleMorphology:
                    return new SingleMorphologyAnalysis(mFrameAnalysis);
                case AnalysisType.ImmuneCellActivation:
                    return new ImmuneCellActivationAnalysis(mFrameAnalysis);
                default:
                    // Any value not listed gives null, which AnalysisDocument.LoadFromStorage
                    // turns into NotSupportedException.
                    return null;
            }
        }

        /// <summary>
        /// The default analysis of the experiment's assay. Assays without one, such as a plain
        /// capture, give Unknown, so nothing is analysed for them.
        /// </summary>
        public AnalysisType GetDefaultAnalysisType(Experiment experiment)
        {
            var type = AssayInfo.FromType(experiment.AssayType).DefaultAnalysis;
            // None and Unknown both end up as Unknown, so callers only test for one of them.
            return type == AnalysisType.None ? AnalysisType.Unknown : type;
        }

        /// <summary>
        /// Time series need at least two timepoints, the others one. Analyses by treatment need
        /// treatments, and the dose response needs conditions.
        /// </summary>
        public AnalysisAvailablity CheckAnalysisAvailablity(Experiment experiment, AnalysisType requestedAnalysisType)
        {
            if (requestedAnalysisType == AnalysisType.None || requestedAnalysisType == AnalysisType.Unknown)
            {
                return AnalysisAvailablity.NotSupported;
            }

            var info = AnalysisInfo.FromType(requestedAnalysisType);
            // Problem flags are OR-ed onto Available. For example, a time-series type on an
            // experiment with one timepoint and no treatments gives Available, TooFewTimepoints
            // and NeedTreatments together.
            var availability = AnalysisAvailablity.Available;

            // Counts distinct time indices over all frames. Frames with TimeIndex 0, 0 and 1 give
            // 2.
            int timepoints = experiment.Data.AllFrames.Select(f => f.TimeIndex).Distinct().Count();
            // An experiment without frames gives 0, which is too few for every analysis type.
            if (timepoints < (info.IsTimeSeriesAnalysis ? 2 : 1))
            {
                availability |= AnalysisAvailablity.TooFewTimepoints;
            }
            // A missing treatment list and an empty one are treated alike.
            if (info.UsesTreatments && (experiment.TreatmentList == null || experiment.TreatmentList.IsEmpty))
            {
                availability |= AnalysisAvailablity.NeedTreatments;
            }
            // A condition list that exists but has no entries also counts as missing.
            if (info.UsesConditionsAndDoses && (experiment.ConditionsAndDoses == null || !experiment.ConditionsAndDoses.Conditions.Any()))
            {
                availability |= AnalysisAvailablity.NeedConditions;
            }
            return availability;
        }
    }
}
