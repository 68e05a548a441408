/*
 * Carries one segmentation record between the SQL CE source and LocalDB. SegmentationID is the
 * only non-nullable number; every other value member is nullable, so a missing field stays null
 * instead of defaulting to zero. ManualSteps holds raw bytes, and Description and ManualSteps can
 * be null as reference types. HelperUtil.GetDbNullableValue returns null for DBNull or
 * unconvertible values, which fits these nullable properties.
 */
namespace RENRIVAN.DbMigration.DataAccess.Models
{
    internal class PISegmentationsDto
    {
        public int SegmentationID { get; set; }
        public int? PhaseMatrixID { get; set; }
        public int? Revision { get; set; }
        public int? ThresholdMethod { get; set; }
        public int? ThresholdMethodAdaptiveGaussian { get; set; }
        public int? ThresholdLevel { get; set; }
        public int? MinObjectSize { get; set; }
        public int? MaxObjectSize { get; set; }
        public int? CloseMarkers { get; set; }
        public int? PreSmooth { get; set; }
        public byte[] ManualSteps { get; set; }
        public double? Threshold { get; set; }
        public double? Offset { get; set; }
        public double? CoreHeight { get; set; }
        public int? MinCellSize { get; set; }
        public int? MinCoreSize { get; set; }
        public string Description { get; set; }
        public int? BorderGaussianSize { get; set; }
        public double? BorderGaussianSigma { get; set; }
        public double? CoreGaussianSigma { get; set; }
        public double? BorderLowerThreshold { get; set; }
        public int? BorderOpenSize { get; set; }
        public int? BorderRecOpenSize { get; set; }
        public int? MergeBigCore { get; set; }
        public int? CoreGaussianSize { get; set; }
        public int? MergeNoCore { get; set; }
        public int? MergeSmall { get; set; }
        public double? MaxCoreRatio { get; set; }
    }
}
