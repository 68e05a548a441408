/*
 * Tracks a cell population through frames in capture-time order. Frames without a segmentation are
 * skipped. Each cell of a frame is matched to its nearest cell in the previous segmented frame,
 * and the mean displacement of matched cells gives a per-frame vector. That vector is accumulated
 * into a center of mass and into population and per-cell distances. mInitialized is never reset,
 * so a later call on the same instance starts matching against an empty previous cell list and
 * adds no zero origin entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using RENRIVAN.HstudioNG.Models;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio.Chemotaxis {
    class ChemotaxisCalculator {
        bool mInitialized;
        /// <summary>
        /// Its square is the limit on the squared nearest-neighbour distance for a cell to count as
        /// matched.
        /// </summary>
        const double MAX_DISTPERFRAME = 40; //[um]

        public ChemotaxisCalculator() {
            mInitialized = false;
        }
        public List<ChemotaxisData> GetChemotaxisData(IEnumerable<ModelFrame> frames, SegmentationStore segmentationStore) {
            var cData = new List<ChemotaxisData>();
            List<ModelCell> cellsPrev = new List<ModelCell>();
            List<ModelCell> cellsNow;
            DateTime timePrev = new DateTime();
            double accPopulationDist = 0;
            double totalCellDistSum = 0;
            foreach (var frame in frames.OrderBy(c => c.CreateDateTime)) {
                var seg = segmentationStore.GetSegmentation(frame, frame.SegmentationSettings);
                if (seg == null) {
                    continue;
                }
                if (!mInitialized) {
                    cellsPrev = seg.Cells;
                    // The first segmented frame becomes the origin, with a zero vector and a zero
                    // center of mass.
                    cData.Add(new ChemotaxisData(frame, new Point(0, 0), new Point(0, 0)));
                    mInitialized = true;
                } else {
                    cellsNow = seg.Cells;
                    double sumDist = 0;

                    Point sumVector = new Point(0, 0);
                    Point centerOfMass = new Point(0, 0);


                    int count = 0;
                    // Squared lengths are compared to find the nearest previous cell. With a limit
                    // of 40, distances of 30 (900) and 50 (2500) against 1600 mean only the first
                    // cell counts.
                    foreach (var c1 in cellsNow) {
                        var minDistance = Double.MaxValue;
                        Vector minVector = new Vector(0, 0);
                        foreach (var c2 in cellsPrev) {
                            var v = c1.PositionPxlRelativeTo(c2);
                            var distSquared = v.LengthSquared;
                            if (distSquared < minDistance) {
                                minDistance = distSquared;
                                minVector = v;
                            }
                        }
                        if (minDistance < Math.Pow(MAX_DISTPERFRAME, 2)) {
                            count++;
                            sumVector.X += minVector.X;
                            sumVector.Y += minVector.Y;
                            sumDist += Math.Sqrt(minDistance);
                        }
                    }
                    // Averages over matched cells only. With no matches, the vector and distance
                    // stay zero.
                    if (count > 0) {
                        sumVector.X /= count;
                        sumVector.Y /= count;
                        sumDist /= count;
                    }
                    // Pixel values are converted with the current frame's UmPerPixel.
                    sumVector.X *= frame.Holographic.UmPerPixel;
                    sumVector.Y *= frame.Holographic.UmPerPixel;
                    sumDist *= frame.Holographic.UmPerPixel;
                    totalCellDistSum += sumDist;

                    if (cData.Count > 0) {
                        // The center of mass adds the X displacement but subtracts the Y
                        // displacement. Its Y therefore has the opposite sign to the vector Y.
                        centerOfMass.X = sumVector.X + cData.Last().CenterOfMass.X;
                        centerOfMass.Y = -sumVector.Y + cData.Last().CenterOfMass.Y;
                        // The population distance grows by the length of the mean vector, for
                        // example 5 for (3, 4). totalCellDistSum instead grows by the mean
                        // per-cell distance.
                        accPopulationDist +=
                        Math.Sqrt(Math.Pow(sumVector.X, 2) + Math.Pow(sumVector.Y, 2));
                    }
                    // timePrev is the capture time of the previously processed frame.
                    cData.Add(new ChemotaxisData(frame, sumVector, centerOfMass, timePrev, accPopulationDist, totalCellDistSum));
                    cellsPrev = cellsNow;
                }
                // Set for every segmented frame, including the first.
                timePrev = frame.CreateDateTime;
            }
            return cData;

        }

    }
}
