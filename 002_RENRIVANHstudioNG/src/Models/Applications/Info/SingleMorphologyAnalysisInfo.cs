/*
 * Describes the single morphology analysis as a single-timepoint analysis that uses treatments. It
 * sits in the Info namespace, which ApplicationRegistry imports, and shares its icon file with
 * MorphologyAssayInfo.IconPath.
 */
using System;
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.Models.Applications.Info
{
    public class SingleMorphologyAnalysisInfo : IAnalysisInfo
    {
        public AnalysisType Type => AnalysisType.SingleMorphology;

        public string NameShort => "Single Morphology";

        public string NameLong => "Single morphology";

        public string IconPath => "/Resources/Images/assay_cellmorphology.png";

        public string Description => string.Empty;

        public IEnumerable<string> OutputList => new string[] { "Plenty" };

        /// <summary>
        /// Across these analyses, SupportsAnalyzingEveryXTimepoint is false whenever
        /// IsTimeSeriesAnalysis is false, as it is here.
        /// </summary>
        public bool IsTimeSeriesAnalysis => false;
        public bool SupportsAnalyzingEveryXTimepoint => false;

        public bool UsesTreatments => true;

        public bool UsesConditionsAndDoses => false;
    }
}
