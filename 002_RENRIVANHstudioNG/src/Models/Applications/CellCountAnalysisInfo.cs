/*
 * Describes the cell count analysis with fixed values: one output normalised per cm², a single
 * timepoint rather than a series, and treatments instead of conditions and doses.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class CellCountAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.CellCount;

        public string NameShort => "Cell Count";

        public string NameLong => "Cell Counter Analysis";

        /// <summary>
        /// Same image file as CellCountAssayInfo.IconPathSmall.
        /// </summary>
        public string IconPath => "/Resources/Images/assay_cellcount_small.png";

        public string Description => string.Empty;        

        /// <summary>
        /// A new one-element array is built on each read.
        /// </summary>
        public IEnumerable<string> OutputList => new string[] { "Cell count [#/cm²]" };

        public bool IsTimeSeriesAnalysis => false;

        public bool SupportsAnalyzingEveryXTimepoint => false;

        public bool UsesTreatments => true;

        public bool UsesConditionsAndDoses => false;
    }
}
