/*
 * Describes the dose response analysis: a time series over cell count that works with conditions
 * and doses instead of treatments.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class DoseResponseAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.DoseResponse;

        public string NameShort => "Dose Response";

        public string NameLong => "Kinetic Dose Response Analysis";

        public string IconPath => "/Resources/Images/assay_doseresponse_small.png";

        public string Description => string.Empty;

        public IEnumerable<string> OutputList => new string[] { "Cell count [#/cm²]" };

        public bool IsTimeSeriesAnalysis => true;

        /// <summary>
        /// Unlike the motility and proliferation series, this one leaves
        /// SupportsAnalyzingEveryXTimepoint false.
        /// </summary>
        public bool SupportsAnalyzingEveryXTimepoint => false;

        public bool UsesTreatments => false;

        /// <summary>
        /// Among the analysis descriptors here, this is the only one with this flag set to true.
        /// </summary>
        public bool UsesConditionsAndDoses => true;
    }
}
