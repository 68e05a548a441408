/*
 * Describes a result of unknown type with generic names and icon, every flag set to false, and an
 * output list holding one empty string.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class UnknownAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.Unknown;

        public string NameShort => "Unknown result type";

        public string NameLong => "Unknown result type";

        public string IconPath => "/Resources/Images/assay_unknown.png";

        public string Description => string.Empty;

        /// <summary>
        /// One empty entry rather than none, so this list is never empty.
        /// </summary>
        public IEnumerable<string> OutputList => new string[] { string.Empty };

        public bool IsTimeSeriesAnalysis => false;

        public bool SupportsAnalyzingEveryXTimepoint => false;

        public bool UsesTreatments => false;

        public bool UsesConditionsAndDoses => false;
    }
}
