/*
 * Represents one segmented cell in a frame as a table of CellFeature values. The constructor
 * copies the segmentation results and, when the frame has a holographic channel, converts phase
 * and pixel measures into physical ones using wavelength, refractive indices and pixel scale.
 * Static matching methods find a cell in a list by its centroid, first by an exact position and
 * then by the nearest cell closer than MATCHING_MAXDISTANCE. ModelCellTools provides the position
 * helpers, built on the CENTROIDXPXL and CENTROIDYPXL features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using RENRIVAN.ImageApplications.Segmentation;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    public class ModelCell
    {
        #region MATCHING THRESHOLD

        /// <summary>
        /// Shared and writable: changing it affects every later match. Compared in pixels by the
        /// FindMatchingModelCell methods and in micrometres by IsMatchingModelCells.
        /// </summary>
        public static double MATCHING_MAXDISTANCE = 10; // maximum distance for matching to be recognized as same cell

        public bool OnEdge { get; set; }

        public int Label { get; set; }

        public int[] Perimeter { get; set; }


        #endregion


        public Dictionary<CellFeature, float> Features { get; }


        public ModelFrame Frame { get; set; }


        /// <summary>
        /// Without a holographic channel only edge, label and perimeter are set and every feature
        /// stays 0.
        /// </summary>
        public ModelCell(SegmentationObject obj, ModelFrame frame) : this()
        {
            Frame = frame;
            OnEdge = obj.edge;
            Label = obj.label;
            Perimeter = obj.perimeter;

            var holo = frame.Holographic;
            if (holo == null) {
                return;
            }

            Features[CellFeature.PHASESHIFTSUM] = obj.rawIntensitySum;
            Features[CellFeature.PHASESHIFTMAX] = obj.rawIntensityMax;
            Features[CellFeature.PHASESHIFTMIN] = obj.rawIntensityMin;
            Features[CellFeature.PHASESHIFTAVG] = obj.rawIntensityAvg;
            Features[CellFeature.PHASESHIFTSTD] = obj.rawIntensityStd;
            // Optical path length is the phase value times the wavelength, e.g. 2 × 0.532 = 1.064
            // µm.
            Features[CellFeature.OPTICALPATHLENGTHMAXUM] = (float) (obj.rawIntensityMax * holo.WaveLengthUm);
            Features[CellFeature.OPTICALPATHLENGTHAVGUM] = (float) (obj.rawIntensityAvg * holo.WaveLengthUm);
            // Thickness divides the path length by the index difference, e.g. 1.064 / 0.05 = 21.28
            // µm.
            Features[CellFeature.THICKNESSMAXUM] = (float) (obj.rawIntensityMax * holo.WaveLengthUm /
                                                            (holo.RefIndexObject - holo.RefIndexMedium));
            Features[CellFeature.THICKNESSAVUM] = (float) (obj.rawIntensityAvg * holo.WaveLengthUm /
                                                           (holo.RefIndexObject - holo.RefIndexMedium));
            // Volume multiplies the phase sum by wavelength and pixel area and divides by the
            // index difference.
            Features[CellFeature.VOLUMEUM3] = (float) (obj.rawIntensitySum * holo.WaveLengthUm * holo.UmPerPixel *
                                                       holo.UmPerPixel /
                                                       (holo.RefIndexObject - holo.RefIndexMedium));

            Features[CellFeature.PEAKX] = (float) obj.peakX;
            Features[CellFeature.PEAKY] = (float) obj.peakY;
            Features[CellFeature.AREAPXL] = (float) obj.area;
            Features[CellFeature.AREAUM2] = (float) (obj.area * holo.UmPerPixel * holo.UmPerPixel);
            Features[CellFeature.PERIMETERPXL] = obj.perimeterLength;
            Features[CellFeature.PERIMETERUM] = (float) (obj.perimeterLength * holo.UmPerPixel);
            Features[CellFeature.BOXEDCENTERX] = (float) obj.centerX;
            Features[CellFeature.BOXEDCENTERY] = (float) obj.centerY;
            Features[CellFeature.BOXEDLENGTHPXL] = (float) obj.width;
            Features[CellFeature.BOXEDBREADTHPXL] = (float) obj.height;
            Features[CellFeature.BOXEDLENGTHUM] = (float) (obj.width * holo.UmPerPixel);
            Features[CellFeature.BOXEDBREADTHUM] = (float) (obj.height * holo.UmPerPixel);
            Features[CellFeature.ECCENTRICITY] = obj.eccentricity;
            Features[CellFeature.IRREGULARITY] = obj.irregularity;
            Features[CellFeature.HULLCONVEXITY] = obj.hullConvexity;
            Features[CellFeature.SHAPECONVEXITY] = obj.shapeConvexity;
            Features[CellFeature.ROUGHNESSAV] = obj.roughnessAv;
            Features[CellFeature.ROUGHNESSRMS] = obj.roughnessRMS;
            Features[CellFeature.ROUGHNESSSKEW] = obj.roughnessSkew;
            Features[CellFeature.ROUGHNESSKURT] = obj.roughnessKurt;
            Features[CellFeature.TEXTURECONTRAST] = obj.textureContrast;
            Features[CellFeature.TEXTUREHOMOGENEITY] = obj.textureHomogeneity;
            Features[CellFeature.TEXTUREENTROPY] = obj.textureEntropy;
            Features[CellFeature.TEXTUREENERGY] = obj.textureEnergy;
            Features[CellFeature.TEXTUREMAXPROB] = obj.textureMaxProb;
            Features[CellFeature.TEXTURECLUSTERTENDENCY] = obj.textureClusterTendency;
            Features[CellFeature.TEXTURECLUSTERSHADE] = obj.textureClusterShade;
            Features[CellFeature.TEXTURECORRELATIONINFO1] = obj.textureCorrelationInfo1;
            Features[CellFeature.TEXTURECORRELATIONINFO2] = obj.textureCorrelationInfo2;
            Features[CellFeature.TEXTURECORRELATION] = obj.textureCorrelation;
            Features[CellFeature.CENTROIDXPXL] = (float) obj.centroidX;
            Features[CellFeature.CENTROIDYPXL] = (float) obj.centroidY;
            Features[CellFeature.CENTROIDXUM] = (float) (obj.centroidX * holo.UmPerPixel);
            Features[CellFeature.CENTROIDYUM] = (float) (obj.centroidY * holo.UmPerPixel);
            // Track values cannot be known from a single frame, so they start at 0.
            Features[CellFeature.TRACKMOTILITYUM] = 0;
            Features[CellFeature.TRACKMOTILITYSPEEDUMPERH] = 0;
            Features[CellFeature.TRACKMIGRATIONUM] = 0;
            Features[CellFeature.TRACKDIRECTNESS] = 0;

            Features[CellFeature.FLSAINTENSITYAREA] = obj.flsIntensityArea;
            Features[CellFeature.FLSAINTENSITYAVG] = obj.flsIntensityAvg;
            Features[CellFeature.FLSAINTENSITYMIN] = obj.flsIntensityMin;
            Features[CellFeature.FLSAINTENSITYMAX] = obj.flsIntensityMax;
            Features[CellFeature.FLSAINTENSITYSTD] = obj.flsIntensityStd;
            Features[CellFeature.FLSAINTENSITYSUM] = obj.flsIntensitySum;
        }


        /// <summary>
        /// Every CellFeature key is present from the start, so later lookups such as PositionPxl do
        /// not fail on a missing key.
        /// </summary>
        public ModelCell()
        {
            Features = new Dictionary<CellFeature, float>();
            foreach (CellFeature feature in Enum.GetValues(typeof(CellFeature)))
                Features[feature] = 0;
        }


        /// <summary>
        /// Returns the cell with exactly this centroid, else the nearest one strictly closer than
        /// MATCHING_MAXDISTANCE pixels, else null. Two cells on the exact same centroid make
        /// SingleOrDefault throw.
        /// </summary>
        public static ModelCell FindMatchingModelCell(Point cellPosition, List<ModelCell> frameCells)
        {
            var cMatching = frameCells.SingleOrDefault(c => c.PositionPxl() == cellPosition);
            if (cMatching == null) {
                // search next neighbor
                var cellsSorted = frameCells
                    .OrderBy(c => (c.PositionPxl() - cellPosition).Length)
                    .Where(c => (c.PositionPxl() - cellPosition).Length < MATCHING_MAXDISTANCE).ToList();
                if (cellsSorted.Count > 0)
                    cMatching = cellsSorted[0];
            }

            return cMatching;
        }


        /// <summary>
        /// Only cells of the same frame (by GUID) are considered: first the same object, then an
        /// identical centroid, then the nearest within MATCHING_MAXDISTANCE pixels.
        /// </summary>
        public static ModelCell FindMatchingModelCell(ModelCell oldCell, List<ModelCell> newCells)
        {
            var cellsNext = newCells.Where(c => c.Frame.GUID == oldCell.Frame.GUID);
            var cellMatching = cellsNext.SingleOrDefault(c => c == oldCell);
            if (cellMatching == null) {
                var oldCellPosition = oldCell.PositionPxl();

                // search identical
                cellMatching = cellsNext.SingleOrDefault(c =>
                    c.Frame.GUID == oldCell.Frame.GUID && c.PositionPxl() == oldCell.PositionPxl());
                if (cellMatching == null) {
                    // search next neighbor
                    var cellsSorted = cellsNext
                        .OrderBy(c => (c.PositionPxl() - oldCellPosition).Length)
                        .Where(c => (c.PositionPxl() - oldCellPosition).Length < MATCHING_MAXDISTANCE).ToList();
                    if (cellsSorted.Count > 0)
                        cellMatching = cellsSorted[0];
                }
            }

            return cellMatching;
        }


        /// <summary>
        /// True only for cells of the same frame instance whose centroids lie closer than
        /// MATCHING_MAXDISTANCE, measured here in micrometres.
        /// </summary>
        public static bool IsMatchingModelCells(ModelCell c1, ModelCell c2)
        {
            if (c1.Frame == c2.Frame) {
                if ((c1.PositionUm() - c2.PositionUm()).Length < MATCHING_MAXDISTANCE)
                    return true;
            }

            return false;
        }
    }


    internal static class ModelCellTools
    {
        public static Point PositionPxl(this ModelCell cell)
        {
            return new Point(cell.Features[CellFeature.CENTROIDXPXL], cell.Features[CellFeature.CENTROIDYPXL]);
        }


        /// <summary>
        /// Requires the cell's frame to have a holographic channel to read the scale from.
        /// </summary>
        public static Point PositionUm(this ModelCell cell)
        {
            return new Point(cell.Features[CellFeature.CENTROIDXPXL] * cell.Frame.Holographic.UmPerPixel,
                cell.Features[CellFeature.CENTROIDYPXL] * cell.Frame.Holographic.UmPerPixel);
        }


        /// <summary>
        /// Vector pointing from the position of 'to' to that of 'from'.
        /// </summary>
        public static Vector PositionPxlRelativeTo(this ModelCell from, ModelCell to)
        {
            return from.PositionPxl() - to.PositionPxl();
        }


        public static Vector PositionUmRelativeTo(this ModelCell from, ModelCell to)
        {
            return from.PositionUm() - to.PositionUm();
        }


        public static Vector PositionPxlRelativeToUpperLeft(this ModelCell cell)
        {
            return cell.PositionPxl() - new Point(0, 0);
        }
    }
}
