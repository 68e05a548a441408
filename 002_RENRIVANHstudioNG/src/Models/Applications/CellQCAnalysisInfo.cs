/*
 * Describes the cell quality control analysis. Apart from type, names and icon, its values equal
 * the cell count analysis: one per-cm² output, no time series, and treatments rather than
 * conditions and doses.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class CellQCAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.CellQC;

        public string NameShort => "Cell QC";

        public string NameLong => "Cell Quality Control";

        public string IconPath => "/Resources/Images/assay_cellqc_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// A new array is built on every read.
        /// </summary>
        public IEnumerable<string> OutputList => new string[] { "Cell count [#/cm²]" };

        public bool IsTimeSeriesAnalysis => false;

        public bool SupportsAnalyzingEveryXTimepoint => false;

        public bool UsesTreatments => true;

        public bool UsesConditionsAndDoses => false;
    }
}
