/*
 * Maps one row of segmentation settings, identified by a GUID alongside the integer key; every
 * setting apart from the key and GUID may be null, and the manual steps are kept as an opaque byte
 * array.
 */
using PetaPoco;
using System;

namespace RENRIVAN.ImageDatabase
{
    [TableName("ADSFrameSettings")]
    [PrimaryKey("ID")]
    [ExplicitColumns]
    public class ADSFrameSetting
    {
        [Column] public int ID { get; set; }
        [Column] public Guid GUID { get; set; }
        [Column] public int? SegmRevision { get; set; }
        [Column] public int? SegmThresholdMethod { get; set; }
        [Column] public int? SegmThresholdLevel { get; set; }
        [Column] public int? SegmMinObjectSize { get; set; }
        [Column] public byte[] SegmManualSteps { get; set; }
        [Column] public int? SegmThresholdMethodAdaptiveGaussian { get; set; }
        [Column] public int? SegmPreSmooth { get; set; }
        [Column] public int? SegmCloseMarkers { get; set; }
        [Column] public int? ThresholdOffset { get; set; }
    }
}
