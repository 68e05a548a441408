/*
 * Maps one row of frame-level results per frame and setting: image size and optical parameters,
 * cell counts, density, confluency, phase-shift range, an optional threshold level and the average
 * of each per-cell measure. Unlike ADSFrameCellList it holds only scalar columns, so it needs no
 * load or save step.
 */
using PetaPoco;
using System;

namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// ExplicitColumns limits mapping to the members marked Column; a property added without the
    /// attribute is neither read nor written.
    /// </summary>
    [TableName("ADSFrameResults")]
    [PrimaryKey("ID")]
    [ExplicitColumns]
    public class ADSFrameResult
    {
        [Column] public int ID { get; set; }
        [Column] public Guid Frame { get; set; }
        [Column] public Guid Setting { get; set; }
        [Column] public DateTime TimeStamp { get; set; }
        [Column] public int HoloWidthPxl { get; set; }
        [Column] public int HoloHeightPxl { get; set; }
        [Column] public double HoloUmPerPxl { get; set; }
        [Column] public double HoloWavelengthUm { get; set; }
        [Column] public double HoloRefIndexObj { get; set; }
        [Column] public double HoloRefIndexMed { get; set; }
        [Column] public int CellCount { get; set; }
        [Column] public int EdgeCellCount { get; set; }
        [Column] public double CellCountPerMm2 { get; set; }
        [Column] public double ConfluencyPercent { get; set; }
        [Column] public double TotalPhaseShift { get; set; }
        [Column] public double MinPhaseShift { get; set; }
        [Column] public double MaxPhaseShift { get; set; }
        /// <summary>
        /// The only nullable column here, so a row stored without a threshold level reads back as
        /// null instead of 0.
        /// </summary>
        [Column] public int? ThresholdLevel { get; set; }
        /// <summary>
        /// Averages from eccentricity through texture correlation share names with ADSCell
        /// properties; the thickness and volume averages have no ADSCell counterpart, and the FlsA
        /// intensities have no average here.
        /// </summary>
        [Column] public double AvgTHICKNESSMAXUM { get; set; }
        [Column] public double AvgTHICKNESSAVUM { get; set; }
        [Column] public double AvgVOLUMEUM3 { get; set; }
        [Column] public double AvgAREAUM2 { get; set; }
        [Column] public double AvgPERIMETERUM { get; set; }
        [Column] public double AvgBOXEDLENGTHUM { get; set; }
        [Column] public double AvgBOXEDBREADTHUM { get; set; }
        [Column] public double AvgECCENTRICITY { get; set; }
        [Column] public double AvgIRREGULARITY { get; set; }
        [Column] public double AvgHULLCONVEXITY { get; set; }
        [Column] public double AvgSHAPECONVEXITY { get; set; }
        [Column] public double AvgROUGHNESSAV { get; set; }
        [Column] public double AvgROUGHNESSRMS { get; set; }
        [Column] public double AvgROUGHNESSSKEW { get; set; }
        [Column] public double AvgROUGHNESSKURT { get; set; }
        [Column] public double AvgTEXTURECONTRAST { get; set; }
        [Column] public double AvgTEXTUREHOMOGENEITY { get; set; }
        [Column] public double AvgTEXTUREENTROPY { get; set; }
        [Column] public double AvgTEXTUREENERGY { get; set; }
        [Column] public double AvgTEXTUREMAXPROB { get; set; }
        [Column] public double AvgTEXTURECLUSTERTENDENCY { get; set; }
        [Column] public double AvgTEXTURECLUSTERSHADE { get; set; }
        [Column] public double AvgTEXTURECORRELATIONINFO1 { get; set; }
        [Column] public double AvgTEXTURECORRELATIONINFO2 { get; set; }
        [Column] public double AvgTEXTURECORRELATION { get; set; }
    }
}
