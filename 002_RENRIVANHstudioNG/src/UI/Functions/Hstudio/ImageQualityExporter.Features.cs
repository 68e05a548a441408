/*
 * Computes image quality features for each frame and writes them as one worksheet tab through
 * mXML. WriteFramesTab walks mFrames in order and writes a header row, then one row per frame
 * whose trailing cells come from CalculateFeature. CalculateFeature loads the frame's phase matrix
 * and hologram, wraps both as IPImage and hands them to ImageQualityCalculator. Any missing piece
 * yields an empty list rather than an error.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.ImageQuality;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageProcessing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    // The features of one frame, and the tab that lists them
    partial class ImageQualityExporter
    {
        /// <summary>
        /// The image quality features (ImageQualityCalculator) of the frame's phase matrix and
        /// hologram. Empty when the frame has no single hologram or either image can't be loaded.
        /// </summary>
        private List<double> CalculateFeature(ModelFrame frame)
        {
            var features = new List<double>();
            // Any holographic kind other than single channel makes holographic null, so phase is
            // null and the list comes back empty.
            var holographic = frame.Holographic as HolographicSingleChannel;
            ChannelImage phase = holographic?.GetChannelImage();
            if (phase == null)
            {
                return features;
            }

            // The using chain disposes the phase image, its data and the hologram on every return
            // path, including the early one below.
            using (phase)
            using (ImageData phaseData = phase.GetData())
            using (ImageDBStoredImageObject hologram = frame.Database.LoadImageObject(ImageDB.ImageObjectClass.Hologram, holographic.HologramID))
            {
                if (phaseData == null || !phaseData.ValidUnmanaged || hologram?.Image?.Bitmap == null)
                {
                    return features;
                }

                BitmapSource hologramBitmap = hologram.Image.Bitmap;
                // The hologram is described below as Gray8 with a range of 0 to 255, so any other
                // pixel format is converted first.
                if (hologramBitmap.Format != PixelFormats.Gray8)
                {
                    hologramBitmap = new FormatConvertedBitmap(hologramBitmap, PixelFormats.Gray8, null, 0);
                }

                using (ImageData hologramData = ImageData.FromBitmapToUnmanaged(hologramBitmap))
                {
                    // Phase values are Float32 with the channel image's own min and max; both
                    // images pass their row stride in pixels.
                    var phaseImage = new IPImage(phaseData.Width, phaseData.Height, IPImage.DataFormat.Float32, phaseData.Data, phaseData.DataRowStridePixels)
                        { Min = phase.MinValue, Max = phase.MaxValue };
                    var hologramImage = new IPImage(hologramData.Width, hologramData.Height, IPImage.DataFormat.Gray8, hologramData.Data, hologramData.DataRowStridePixels)
                        { Min = 0, Max = 255 };
                    features.AddRange(ImageQualityCalculator.CalculateFeatures(phaseImage, hologramImage).Select(f => (double)f));
                }
            }

            return features;
        }

        /// <summary>
        /// One header row, then one row per frame: database, project, group, frame number and the
        /// frame's features, not normalized.
        /// </summary>
        private void WriteFramesTab(CancellationToken cancel, IProgress<int> progress)
        {
            ProgressGenerator progressGenerator = new ProgressGenerator(progress);
            progressGenerator.PrepareTicks(mFrames.Count(), 100);

            mXML.BeginRow(true);
            mXML.WriteCell("Database");
            mXML.WriteCell("Project");
            mXML.WriteCell("Group");
            mXML.WriteCell("Frame");
            // Writes one header cell per feature; for example, a FeatureCount of 3 writes Feature
            // 1, Feature 2 and Feature 3 after Frame.
            for (int i = 0; i < ImageQualityCalculator.FeatureCount; i++)
            {
                mXML.WriteCell("Feature " + (i + 1));
            }
            mXML.EndRow();

            foreach (var frame in mFrames)
            {
                // Checked before each frame, so cancelling throws between rows and leaves the rows
                // already written.
                cancel.ThrowIfCancellationRequested();

                ModelFrame modelFrame = frame.Model;
                mXML.BeginRow();
                mXML.WriteCell(modelFrame.Database.Name);
                mXML.WriteCell(modelFrame.Group.Project.Name);
                mXML.WriteCell(modelFrame.Group.Name);
                mXML.WriteCell(modelFrame.Number);
                // A frame whose features could not be computed gets a row with only its four
                // identifying cells.
                foreach (double feature in CalculateFeature(modelFrame))
                {
                    mXML.WriteCell(feature);
                }
                mXML.EndRow();

                progressGenerator.Tick();
            }
        }
    }
}
