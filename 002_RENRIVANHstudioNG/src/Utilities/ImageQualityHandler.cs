/*
 * Classifies a frame's image quality by building a FLOAT32 phase image from the holographic
 * channel and a GRAY8 hologram image, then passing both to a classifier loaded from a model file
 * and a statistics file. Frame-based calls read the phase data inside a using block and find the
 * hologram file through the frame's database by hologram ID. The raw-data overload skips the
 * database and returns UNDEFINED on bad input. Feature extraction uses the same classifier, and
 * its flat feature list is split into named measure groups. The handler owns the classifier, so
 * Dispose must come after every other call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageProcessing.MachineLearning;
using RENRIVAN.ImageApplications.ImageQuality;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.Utilities
{
    public class ImageQualityHandler : IDisposable
    {
        /// <summary>
        /// Both filenames are combined with App.Paths.InstallML in the constructor.
        /// </summary>
        private static string mlModelFilename = "imQltMdl.renrivan";
        private static string mlStatsFilename = "imQltMdlS.renrivan";


        public static int NbrTrainingImages = 2542;
        /// <summary>
        /// Exact length the feature list must have. FeatureListToQualityMeasures rejects any other
        /// count, and the returned QualityFeatures is then left unfilled.
        /// </summary>
        public static int NbrTrainingFeatures = 90;

        /// <summary>
        /// Created in the constructor and set to null by Dispose. Any call that reaches the
        /// classifier after Dispose throws NullReferenceException.
        /// </summary>
        private ImageQualityClassifier mClassifier;

        public ImageQualityHandler()
        {
            mClassifier = new ImageQualityClassifier(Path.Combine(App.Paths.InstallML, mlModelFilename), Path.Combine(App.Paths.InstallML, mlStatsFilename));
        }

        public void Dispose()
        {
            // Dispose is meant to run once, because afterwards the field is null.
            mClassifier.Dispose();
            mClassifier = null;
        }

        /// <summary>
        /// Returns an empty list whether or not the frame has a holographic channel. When it has
        /// one, the phase data is still read, and the call throws if the frame's hologram cannot be
        /// loaded.
        /// </summary>
        public List<double> GetQualityList(ModelFrame frame)
        {
            List<double> results = new List<double>();

            if (frame.Holographic != null)
            {
                ChannelImage cimg = frame.Holographic.GetChannelImage();
                using (RENRIVAN.Common.ImageData img = cimg.GetData())
                {
                    IPImage phaseImage = new IPInputImage(img.Width, img.Height, IPImage.DataFormat.FLOAT32, img.Data, (uint)img.DataRowStridePixels);
                    phaseImage.Min = cimg.MinValue;
                    phaseImage.Max = cimg.MaxValue;


                    if (GetHologramImage(frame) == null)
                        throw new Exception("Hologram image not found during quality calculation.");


                }
            }
            return results;
        }

        /// <summary>
        /// A null frame or a missing holographic channel gives ArgumentException. A missing phase
        /// image or hologram gives a plain Exception.
        /// </summary>
        public ImageQuality CalculateQuality(ModelFrame frame)
        {
            if (frame?.Holographic == null)
            {
                throw new ArgumentException("Frame is missing holographic channel");
            }
            ImageQuality quality = ImageQuality.GOOD;
            ChannelImage cimg = frame.Holographic.GetChannelImage();
            // Predict runs inside this block because phaseImage is built from img.Data, and img is
            // disposed when the block ends.
            using (RENRIVAN.Common.ImageData img = cimg.GetData())
            {
                if (img == null)
                    throw new Exception("Phase matrix image not found during quality calculation.");

                IPInputImage phaseImage = new IPInputImage(img.Width, img.Height, IPImage.DataFormat.FLOAT32, img.Data, (uint)img.DataRowStridePixels);
                phaseImage.Min = cimg.MinValue;
                // Min and Max come from the channel image and give the classifier the value range
                // of the FLOAT32 phase data.
                phaseImage.Max = cimg.MaxValue;

                var hologramImage = GetHologramImage(frame);

                if (hologramImage == null)
                    throw new Exception("Hologram image not found during quality calculation.");

                // The result starts as GOOD, and a true result from Predict marks it BAD.
                if (mClassifier.Predict(phaseImage, hologramImage))
                    quality = ImageQuality.BAD;
            }
            return quality;
        }


        /// <summary>
        /// Returns UNDEFINED instead of throwing when either buffer is null or min is greater than
        /// max; equal min and max pass. The hologram buffer is always read as GRAY8 with range 0 to
        /// 255, so callers must pass 8-bit hologram data.
        /// </summary>
        public ImageQuality CalculateQuality(RENRIVAN.Common.ImageData phaseMatrixData, RENRIVAN.Common.ImageData hologramData, float min, float max)
        {
            if (phaseMatrixData == null || hologramData == null || min > max)
            {
                return ImageQuality.UNDEFINED;
            }
            ImageQuality quality = ImageQuality.GOOD;

            IPInputImage phaseImage = new IPInputImage(phaseMatrixData.Width, phaseMatrixData.Height, IPImage.DataFormat.FLOAT32, phaseMatrixData.Data, (uint)phaseMatrixData.DataRowStridePixels);
            phaseImage.Min = min;
            phaseImage.Max = max;


            IPInputImage hologramImage = new IPInputImage(hologramData.Width, hologramData.Height, IPImage.DataFormat.GRAY8, hologramData.Data, (uint)hologramData.DataRowStridePixels);
            hologramImage.Min = 0;
            hologramImage.Max = 255;

            if (hologramImage != null)
            {
                if (mClassifier.Predict(phaseImage, hologramImage))
                    quality = ImageQuality.BAD;
            }
            else
                throw new Exception("Hologram image not found during quality calculation.");

            return quality;
        }

        /// <summary>
        /// Gets the HologramID by casting the channel to HolographicSingleChannel. A channel of any
        /// other type makes the cast null, and reading HologramID then throws. Returns null when
        /// the database has no such hologram or when the path list is empty; otherwise only the
        /// first path is loaded.
        /// </summary>
        private IPBitmapImage GetHologramImage(ModelFrame frame)
        {
            // Get hologram image from frame image
            int hologramID = (frame.Holographic as HolographicSingleChannel).HologramID;
            if (frame.Database.GetDBHologram(hologramID) == null)
                return null;

            var list = frame.Database.GetImageObjectFilePaths(ImageDB.ImageObjectClass.HOLOGRAM, hologramID);
            var firstPath = list.FirstOrDefault();

            if (firstPath != null)
            {
                BitmapImage bmpImage = new BitmapImage();
                bmpImage.BeginInit();
                // With OnLoad the file is not kept open after EndInit, and Freeze lets the bitmap
                // be read from any thread.
                bmpImage.CacheOption = BitmapCacheOption.OnLoad;		// This option loads the entire image and caches it.
                bmpImage.UriSource = new Uri(firstPath);
                bmpImage.EndInit();
                bmpImage.Freeze();

                // The pixels are copied into unmanaged memory, which IPBitmapImage frees in its
                // finalizer.
                return new IPBitmapImage(bmpImage, IPImage.DataFormat.GRAY8);
            }

            return null;
        }

        /// <summary>
        /// No null checks are made here, unlike in CalculateQuality. A frame without a holographic
        /// channel throws NullReferenceException, and a missing hologram reaches the classifier as
        /// null.
        /// </summary>
        public QualityFeatures GetQualityMeasures(ModelFrame frame)
        {
            QualityFeatures qualityFeatures = new QualityFeatures();
            ChannelImage cimg = frame.Holographic.GetChannelImage();
            using (RENRIVAN.Common.ImageData img = cimg.GetData())
            {
                IPInputImage phaseMatrixImage = new IPInputImage(img.Width, img.Height, IPImage.DataFormat.FLOAT32, img.Data, (uint)img.DataRowStridePixels);
                phaseMatrixImage.Min = cimg.MinValue;
                phaseMatrixImage.Max = cimg.MaxValue;
                IPBitmapImage hologramImage = GetHologramImage(frame);

                List<float> featureList = mClassifier.GetImageQualityFeatures(phaseMatrixImage, hologramImage);
                qualityFeatures = FeatureListToQualityMeasures(featureList);
            }
            return qualityFeatures;
        }

        /// <summary>
        /// Slices the flat list with GetRange(index, count), so each Range tuple from
        /// QualityFeatures is a start and a length, not an end. A null list, a count other than
        /// NbrTrainingFeatures, or a range past the list end each raise an ArgumentException type.
        /// That exception is caught and written to the console, and the caller gets a
        /// QualityFeatures holding only the groups set before the failure.
        /// </summary>
        public QualityFeatures FeatureListToQualityMeasures(List<float> imageQualityList)
        {
            QualityFeatures qualityFeatures = new QualityFeatures();
            try
            {
                if (imageQualityList.Count() != NbrTrainingFeatures)
                    throw new ArgumentException("The number of image quality features deviates from the expected value");

                qualityFeatures.SetQualityMeasure(QualityMeasure.PhaseMean, imageQualityList.GetRange(QualityFeatures.RangeAvgImageFeatures.Item1, QualityFeatures.RangeAvgImageFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.PhaseGradMean, imageQualityList.GetRange(QualityFeatures.RangeAvgGradFeatures.Item1, QualityFeatures.RangeAvgGradFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.PhaseStdDev, imageQualityList.GetRange(QualityFeatures.RangeStdDevImageFeatures.Item1, QualityFeatures.RangeStdDevImageFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.PhaseGradStdDev, imageQualityList.GetRange(QualityFeatures.RangeStdDevGradFeatures.Item1, QualityFeatures.RangeStdDevGradFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.PhaseHist, imageQualityList.GetRange(QualityFeatures.RangeHistogramImageFeatures.Item1, QualityFeatures.RangeHistogramImageFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.PhaseGradientHist, imageQualityList.GetRange(QualityFeatures.RangeHistogramGradFeatures.Item1, QualityFeatures.RangeHistogramGradFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.TextureFeatures, imageQualityList.GetRange(QualityFeatures.RangeTextureFeatures.Item1, QualityFeatures.RangeTextureFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.OpeningFeatures, imageQualityList.GetRange(QualityFeatures.RangeOpeningFeatures.Item1, QualityFeatures.RangeOpeningFeatures.Item2));
                qualityFeatures.SetQualityMeasure(QualityMeasure.PatternFeatures, imageQualityList.GetRange(QualityFeatures.RangePatternFeatures.Item1, QualityFeatures.RangePatternFeatures.Item2));            
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("Image quality: " + e);
            }

            return qualityFeatures;
        }



        /// <summary>
        /// Copies a WPF bitmap's pixels into a buffer from Marshal.AllocHGlobal and exposes it as
        /// Data. Bpp rounds bits per pixel up to whole bytes: 8 bits gives 1, and 24 bits gives
        /// (24+7)/8 = 3.
        /// </summary>
        class IPBitmapImage : IPInputImage
        {
            private IntPtr mImageBuffer = IntPtr.Zero;

            public IPBitmapImage(BitmapImage bmp, IPImage.DataFormat format)
            {
                Height = bmp.PixelHeight;
                Width = bmp.PixelWidth;
                Bpp = (byte)((bmp.Format.BitsPerPixel + 7) / 8);
                // Format is taken from the caller, not from the bitmap's own pixel format, so the
                // bitmap must already hold data in that layout.
                Format = format;

                Max = 255;
                Min = 0;

                // Rows are packed with a stride of Width * Bpp and no padding; for example, 640 x
                // 480 at 1 byte per pixel gives 307200 bytes.
                int imgBufferSize = Height * Width * Bpp;
                mImageBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(imgBufferSize);
                // Int32Rect.Empty copies the whole bitmap. CopyPixels throws if the given size and
                // stride do not fit the bitmap.
                bmp.CopyPixels(System.Windows.Int32Rect.Empty, mImageBuffer, imgBufferSize, Width * Bpp);

                Data = mImageBuffer;
            }

            /// <summary>
            /// Frees the unmanaged buffer only when the garbage collector finalizes the object.
            /// </summary>
            ~IPBitmapImage()
            {
                if (mImageBuffer != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(mImageBuffer);
            }
        }
    }
}
