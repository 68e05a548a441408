/*
 * Describes the kinetic motility analysis: a treatment-based time series that reports mean speed
 * and accumulated distance and sets SupportsAnalyzingEveryXTimepoint.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class MotilityAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.Motility;

        public string NameShort => "Motility";

        public string NameLong => "Kinetic Motility Analysis";

        public string IconPath => "/Resources/Images/assay_motility_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// Two outputs, built into a new array on each read.
        /// </summary>
        public IEnumerable<string> OutputList => new string[] { "Mean cell speed [µm/h]", "Accumulated mean cell distance [µm]" };

        public bool IsTimeSeriesAnalysis => true;

        public bool SupportsAnalyzingEveryXTimepoint => true;

        public bool UsesTreatments => true;

        public bool UsesConditionsAndDoses => false;
    }
}
