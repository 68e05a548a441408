/*
 * Describes the kinetic proliferation analysis: a treatment-based time series that reports cell
 * count, relative growth rate and confluence, and that sets SupportsAnalyzingEveryXTimepoint.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class ProliferationAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.Proliferation;

        public string NameShort => "Proliferation";

        public string NameLong => "Kinetic Proliferation Analysis";

        public string IconPath => "/Resources/Images/assay_proliferation_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// The count output here is absolute, not per cm² as in the cell count and cell QC
        /// analyses.
        /// </summary>
        public IEnumerable<string> OutputList => new string[] { "Cell count [#]", "Relative growth rate [%/h]", "Confluence [%]" };

        public bool IsTimeSeriesAnalysis => true;

        public bool SupportsAnalyzingEveryXTimepoint => true;

        public bool UsesTreatments => true;

        public bool UsesConditionsAndDoses => false;
    }
}
