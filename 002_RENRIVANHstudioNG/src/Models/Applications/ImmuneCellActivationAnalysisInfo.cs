/*
 * Describes the immune cell activation analysis as a treatment-based time series. It has four
 * outputs covering speed, distance, volume and clustering, and it sets
 * SupportsAnalyzingEveryXTimepoint.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class ImmuneCellActivationAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.ImmuneCellActivation;

        public string NameShort => "Immune Cell Activation";

        public string NameLong => "Kinetic Immune Cell Activation Analysis";

        /// <summary>
        /// Uses the same file that ImmuneCellActivationAssayInfo gives for both of its icon paths.
        /// </summary>
        public string IconPath => "/Resources/Images/assay_immunecellactivation.png";

        public string Description => string.Empty;

        /// <summary>
        /// Four outputs, the longest list among these analyses, rebuilt as a new array on each
        /// read.
        /// </summary>
        public IEnumerable<string> OutputList => new string[] { "Average speed [µm/h]", "Accumulated distance [µm]", "Volume [µm³]", "Cell clustering" };

        public bool IsTimeSeriesAnalysis => true;

        public bool SupportsAnalyzingEveryXTimepoint => true;

        public bool UsesTreatments => true;

        public bool UsesConditionsAndDoses => false;
    }
}
