/*
 * Holds the measured properties of one segmented cell as a fixed array of 41 floats, with one
 * typed property per slot, plus a separate perimeter point array. ADSFrameCellList writes and
 * reads mProperties directly in index order, so the slot each property uses is also its position
 * in the stored binary data.
 */
using System;

namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// Integer and boolean properties are kept as floats in the same array, so the whole record can
    /// be copied as one block of 164 bytes.
    /// </summary>
    public class ADSCell
    {
        /// <summary>
        /// Fixes both the array size and the 164-byte per-cell block in the stored format; changing
        /// it, or reordering the slots, makes earlier stored data unreadable, since the parser also
        /// checks a hard-coded 166 bytes per cell.
        /// </summary>
        internal const int NoOfProperties = 41;

        /// <summary>
        /// Integer setters widen to float and getters cast back, truncating toward zero; a float
        /// holds integers exactly only up to 16777216, so a larger value such as 16777217 reads
        /// back as 16777216.
        /// </summary>
        public int Label { get { return (int)mProperties[0];  } set { mProperties[0] = value; } }

        /// <summary>
        /// Any nonzero slot value reads as true; the setter stores only 1 or 0.
        /// </summary>
        public Boolean OnEdge { get { return (mProperties[1] != 0.0F); } set { mProperties[1] = value ? 1 : (float)0; } }

        public float RawIntensitySum { get { return mProperties[2]; } set { mProperties[2] = value; } }
        public float RawIntensityMax { get { return mProperties[3]; } set { mProperties[3] = value; } }
        public float RawIntensityMin { get { return mProperties[4]; } set { mProperties[4] = value; } }
        public float RawIntensityAvg { get { return mProperties[5]; } set { mProperties[5] = value; } }
        public float RawIntensityStd { get { return mProperties[6]; } set { mProperties[6] = value; } }

        public int AreaPxl { get { return (int)mProperties[7]; } set { mProperties[7] = value; } }
        public float PerimeterLengthPxl { get { return mProperties[8]; } set { mProperties[8] = value; } }
        public int PeakX { get { return (int)mProperties[9]; } set { mProperties[9] = value; } }
        public int PeakY { get { return (int)mProperties[10]; } set { mProperties[10] = value; } }
        public int BoxedCenterX { get { return (int)mProperties[11]; } set { mProperties[11] = value; } }
        public int BoxedCenterY { get { return (int)mProperties[12]; } set { mProperties[12] = value; } }
        public int BoxedLengthPxl { get { return (int)mProperties[13]; } set { mProperties[13] = value; } }
        public int BoxedHeightPxl { get { return (int)mProperties[14]; } set { mProperties[14] = value; } }
        public int CentroidX { get { return (int)mProperties[15]; } set { mProperties[15] = value; } }
        public int CentroidY { get { return (int)mProperties[16]; } set { mProperties[16] = value; } }
        public float Eccentricity { get { return mProperties[17]; } set { mProperties[17] = value; } }
        public float Irregularity { get { return mProperties[18]; } set { mProperties[18] = value; } }
        public float HullConvexity { get { return mProperties[19]; } set { mProperties[19] = value; } }
        public float ShapeConvexity { get { return mProperties[20]; } set { mProperties[20] = value; } }

        public float RoughnessAv { get { return mProperties[21]; } set { mProperties[21] = value; } }
        public float RoughnessRMS { get { return mProperties[22]; } set { mProperties[22] = value; } }
        public float RoughnessSkew { get { return mProperties[23]; } set { mProperties[23] = value; } }
        public float RoughnessKurt { get { return mProperties[24]; } set { mProperties[24] = value; } }

        public float TextureContrast { get { return mProperties[25]; } set { mProperties[25] = value; } }
        public float TextureHomogeneity { get { return mProperties[26]; } set { mProperties[26] = value; } }
        public float TextureEntropy { get { return mProperties[27]; } set { mProperties[27] = value; } }

        public float TextureEnergy { get { return mProperties[28]; } set { mProperties[28] = value; } }
        public float TextureMaxProb { get { return mProperties[29]; } set { mProperties[29] = value; } }
        public float TextureClusterTendency { get { return mProperties[30]; } set { mProperties[30] = value; } }
        public float TextureClusterShade { get { return mProperties[31]; } set { mProperties[31] = value; } }
        public float TextureCorrelationInfo1 { get { return mProperties[32]; } set { mProperties[32] = value; } }
        public float TextureCorrelationInfo2 { get { return mProperties[33]; } set { mProperties[33] = value; } }
        public float TextureCorrelation { get { return mProperties[34]; } set { mProperties[34] = value; } }

        public float FlsAIntensityAvg { get { return mProperties[35]; } set { mProperties[35] = value; } }
        public float FlsAIntensitySum { get { return mProperties[36]; } set { mProperties[36] = value; } }
        public float FlsAIntensityMin { get { return mProperties[37]; } set { mProperties[37] = value; } }
        public float FlsAIntensityMax { get { return mProperties[38]; } set { mProperties[38] = value; } }
        public float FlsAIntensityStd { get { return mProperties[39]; } set { mProperties[39] = value; } }
        public float FlsAIntensityArea { get { return mProperties[40]; } set { mProperties[40] = value; } }

        /// <summary>
        /// Flat list of interleaved coordinates, x at even and y at odd indexes, kept outside
        /// mProperties and stored by ADSFrameCellList as a start point plus deltas.
        /// </summary>
        public int[] Perimeter { get; set; }

        /// <summary>
        /// Internal so ADSFrameCellList can serialize it in one pass; starts all zero, so unset
        /// properties read as 0 or false.
        /// </summary>
        internal float[] mProperties = new float[NoOfProperties];
    }
}
