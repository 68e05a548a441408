/*
 * Defines a gate as a polygon drawn on a plot of two cell features, and a label that gathers the
 * cells falling inside it. FeatureRegion turns its points into a frozen geometry on first use and
 * rescales it so small feature ranges still test reliably. It then hit-tests cells in parallel by
 * their XFeature and YFeature values. FeatureRegionLabel calls that hit test in Populate and
 * stores the hits, their share of the population and, when asked, how many fall in each frame.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class FeatureRegion : ICloneable
    {
        #region Freeform regions

        /// <summary>
        /// Applied both to the polygon and to each cell's feature values; they stay 1 until
        /// ScaleGeometry finds a side shorter than 1000.
        /// </summary>
        private double mGeometryScaleX = 1;
        private double mGeometryScaleY = 1;
        private bool mDefined = false;
        private bool mGeometryScaled;
        public CellFeature XFeature { get; set; }
        public CellFeature YFeature { get; set; }
        private System.Windows.Media.StreamGeometry mGeometry;
        private List<Point> mPoints = new List<Point>();

        public List<Point> Points => mPoints;

        #endregion Freeform regions

        /// <summary>
        /// Needs at least three points; with fewer, nothing is built, mDefined stays false, and
        /// IsValid tries again on its next call. The figure is closed and filled so FillContains
        /// covers its interior. Once built, mDefined stays true, so points added later are not
        /// picked up by this instance.
        /// </summary>
        public void Define()
        {
            if (mPoints.Count > 2)
            {
                mGeometry = new System.Windows.Media.StreamGeometry();
                var sgc = mGeometry.Open();
                var pt = mPoints[0];
                sgc.BeginFigure(pt, true, true);
                for (var i = 1; i < mPoints.Count; i++)
                {
                    pt = mPoints[i];
                    sgc.LineTo(pt, true, false);
                }
                sgc.Close();
                // Freezing makes the geometry read-only, which WPF requires before it can be read
                // from the worker threads in HitTest.
                mGeometry.Freeze();
                mGeometryScaled = false;
                mDefined = true;
            }
        }

        public bool IsValid()
        {
            if (!mDefined)
                Define();

            if (mGeometry != null)
            {
                if (!mGeometryScaled)
                    ScaleGeometry();
            }

            // Valid only with a built geometry of non-zero area; for example, three points on one
            // line fail this test.
            return mGeometry != null && mGeometry.GetArea() > 0;
        }

        /// <summary>
        /// Returns the cells whose (XFeature, YFeature) point lies inside the polygon, or nothing
        /// when the region is not valid. Results come from a ConcurrentBag, so their order does not
        /// follow the input.
        /// </summary>
        public IEnumerable<ModelCell> HitTest(IEnumerable<ModelCell> population)
        {
            var cells = new ConcurrentBag<ModelCell>();
            if (IsValid())
            {
                var parallelOptions = new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 4
                };
                Parallel.ForEach(population, parallelOptions, (cell) =>
                {
                    Point pt = new Point(cell.Features[XFeature] * mGeometryScaleX, cell.Features[YFeature] * mGeometryScaleY);

                    // The tolerance is absolute, in scaled units.
                    if (mGeometry.FillContains(pt, 1e-6, ToleranceType.Absolute))
                    {
                        cells.Add(cell);
                    }
                });
            }

            return cells;
        }

        /// <summary>
        /// Copies the features and the points into a new list, so later edits to either copy's
        /// points leave the other unchanged. The clone builds its own geometry and scale factors
        /// the first time it is used.
        /// </summary>
        public object Clone()
        {
            return new FeatureRegion()
            {
                XFeature = XFeature,
                YFeature = YFeature,
                mPoints = new List<Point>(mPoints)
            };
        }

        /// <summary>
        /// Stretches each axis whose extent is under 1000 to exactly 1000. A polygon spanning X 0.2
        /// to 0.7 gets mGeometryScaleX 2000, so a cell with X 0.5 is tested at 1000. HitTest
        /// multiplies cell values by the same factors, so which cells lie inside is unchanged.
        /// </summary>
        private void ScaleGeometry()
        {
            var isScalingNecessary = false;

            if (mGeometry.Bounds.Width < 1000)
            {
                mGeometryScaleX = 1000 / mGeometry.Bounds.Width;
                isScalingNecessary = true;
            }

            if (mGeometry.Bounds.Height < 1000)
            {
                mGeometryScaleY = 1000 / mGeometry.Bounds.Height;
                isScalingNecessary = true;
            }

            if (isScalingNecessary)
            {
                mGeometry = new System.Windows.Media.StreamGeometry();
                var sgc = mGeometry.Open();
                var pt = mPoints[0];
                pt.X *= mGeometryScaleX;
                pt.Y *= mGeometryScaleY;
                sgc.BeginFigure(pt, true, true);
                for (var i = 1; i < mPoints.Count; i++)
                {
                    pt = mPoints[i];
                    pt.X *= mGeometryScaleX;
                    pt.Y *= mGeometryScaleY;
                    sgc.LineTo(pt, true, false);
                }
                sgc.Close();
                mGeometry.Freeze();
            }
            mGeometryScaled = true;
        }
    }

    public class FeatureRegionLabel : Label
    {
        public FeatureRegion Region => mRegion;
        private FeatureRegion mRegion;

        public FeatureRegionLabel(FeatureRegion region)
        {
            mRegion = region;
        }

        /// <summary>
        /// The out list starts empty and is filled per frame only when lblCount is above zero.
        /// </summary>
        public override void Populate(IEnumerable<ModelCell> filteredPopulation, out List<CellInFrameRegion> cfr , int lblCount = 0, int lblIndex=0, string lblName = "")
        {
            cfr = new List<CellInFrameRegion>();
            PopulationInLabel = mRegion.HitTest(filteredPopulation).ToList();

            if (lblCount > 0)
            {
                UpdateLabelPerFrame(out cfr, lblIndex, lblName);
            }

            // The share of the input inside the region: 25 hits out of 200 cells gives 12.5. With
            // no hits it is 0, and the input is not counted.
            PercentageOfPopulationInLabel = (PopulationInLabel.Count > 0)
                ? ((double)PopulationInLabel.Count / filteredPopulation.Count()) * 100
                : 0.0;
        }

        /// <summary>
        /// Groups the hits by Frame.Number and emits one entry per frame with its cell count,
        /// tagged with index as RegionNr and with regionName. Hits in frames 3, 3 and 5 give (frame
        /// 3, 2 cells) and (frame 5, 1 cell).
        /// </summary>
        private void UpdateLabelPerFrame(out List<CellInFrameRegion> cellsPerFrame, int index, string regionName)
        {
            cellsPerFrame = new List<CellInFrameRegion>();

            if (PopulationInLabel?.Count > 0)
            {
                var regionCount = PopulationInLabel.GroupBy(lb => lb.Frame.Number).ToDictionary(grp => grp.Key, grp => grp.ToList().Count());
                if (regionCount?.Count > 0)
                {
                    foreach (int key in regionCount.Keys)
                    {
                        CellInFrameRegion cfr = new CellInFrameRegion
                        {
                            RegionName = regionName,
                            RegionNr = index,
                            NumberOfCell = regionCount[key],
                            FrameNr = key
                        };
                        if (cellsPerFrame?.Count > 0)
                            if (cellsPerFrame.Contains(cfr))
                            {
                                int indexReplace = mCellPerRegion.FindIndex(c => ((c.FrameNr == key) && (c.RegionNr == index)));
                                cellsPerFrame[indexReplace] = cfr;
                            }
                            else
                                cellsPerFrame.Add(cfr);
                        else
                            cellsPerFrame.Add(cfr);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the name, color, enabled flag and a cloned region. Population, percentage and
        /// region number stay at their defaults until Populate runs on the clone.
        /// </summary>
        public override object Clone()
        {
            return new FeatureRegionLabel((FeatureRegion)mRegion.Clone())
            {
                mName = mName,
                mColor = mColor,
                mEnabled = mEnabled
            };
        }
    }
}
