using System.Collections.Generic;
using System.Linq;
using RENRIVAN.ImageApplications.Segmentation;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// The cells found in a frame with given segmentation settings, and the size and scale of the
    /// image they were found in. Counts and confluency are taken over all cells, edge cells included.
    /// </summary>
    public class SegmentationResult
    {
        public ModelFrame Frame { get; }

        public SegmentationUserSettings Settings { get; }

        public List<ModelCell> Cells { get; }

        public int ImageWidth { get; }

        public int ImageHeight { get; }

        public double XYScaleUmPerPixel { get; }

        public int NoOfCells => Cells.Count;

        public int NoOfEdgeCells => Cells.Count(c => c.OnEdge);

        public double ImageWidthUm => ImageWidth * XYScaleUmPerPixel;

        public double ImageAreaUm2 => ImageWidth * XYScaleUmPerPixel * ImageHeight * XYScaleUmPerPixel;

        /// <summary>
        /// Percent of the image's pixels covered by cells; 0 for an empty image.
        /// </summary>
        public double ConfluencyPercent
        {
            get
            {
                double imageArea = (double)ImageWidth * ImageHeight;
                return imageArea > 0 ? 100.0 * Cells.Sum(c => (double)c.Features[CellFeature.AREAPXL]) / imageArea : 0.0;
            }
        }

        public SegmentationResult(ModelFrame frame, SegmentationUserSettings settings, IEnumerable<ModelCell> cells,
            int imageWidth, int imageHeight, double xyScaleUmPerPixel)
        {
            Frame = frame;
            Settings = settings;
            Cells = cells.ToList();
            ImageWidth = imageWidth;
            ImageHeight = imageHeight;
            XYScaleUmPerPixel = xyScaleUmPerPixel;
        }
    }
}
