/*
 * Describes the cell count assay with constant names, icon paths and an empty description, and
 * names CellCount as the analysis it defaults to.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class CellCountAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.CellCount;

        public string NameShort => "Cell Count";

        public string NameLong => "Cell Counter";

        public string IconPath => "/Resources/Images/assay_cellcount.png";

        public string IconPathSmall => "/Resources/Images/assay_cellcount_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// Links this assay to CellCountAnalysisInfo through the shared AnalysisType value.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.CellCount;
    }
}
