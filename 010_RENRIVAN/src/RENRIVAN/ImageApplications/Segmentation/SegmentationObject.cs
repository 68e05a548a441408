using System;

namespace RENRIVAN.ImageApplications.Segmentation
{
    /// <summary>
    /// One segmented object (cell) and its features. Raw values are those of the input image
    /// (phase); lengths and positions are in pixels.
    /// </summary>
    public class SegmentationObject
    {
        public int label;
        /// <summary>The object touches the image border.</summary>
        public bool edge;
        /// <summary>The outer boundary as x0, y0, x1, y1, ...</summary>
        public int[] perimeter;
        public float perimeterLength;
        public int area;
        public double centroidX, centroidY;
        /// <summary>The smallest rotated rectangle around the object: centre, length and breadth.</summary>
        public double centerX, centerY, width, height;
        /// <summary>Position of the highest raw value.</summary>
        public int peakX, peakY;
        public float rawIntensitySum, rawIntensityMax, rawIntensityMin, rawIntensityAvg, rawIntensityStd;
        public float eccentricity;
        public float irregularity;
        public float hullConvexity;
        public float shapeConvexity;
        public float roughnessAv, roughnessRMS, roughnessSkew, roughnessKurt;
        public float textureContrast, textureHomogeneity, textureEntropy, textureEnergy, textureMaxProb;
        public float textureClusterTendency, textureClusterShade, textureCorrelationInfo1, textureCorrelationInfo2, textureCorrelation;
        public float flsIntensityArea, flsIntensityAvg, flsIntensityMin, flsIntensityMax, flsIntensityStd, flsIntensitySum;
    }

    /// <summary>
    /// The handler's own record of one label: its bounding box, area and whether the filter
    /// removed it. Index = label.
    /// </summary>
    internal struct SegmentationObjectPrivate
    {
        public int label;
        public int area;
        public int minX, minY, maxX, maxY;
        public int removed;
    }
}
