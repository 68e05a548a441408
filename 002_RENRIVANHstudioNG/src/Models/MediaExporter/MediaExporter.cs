/*
 * Turns a list of model frames into one video file or a folder of image files, taking each frame's
 * bitmap from the settable GetFrame delegate. Both export methods reject an empty input, report a
 * starting status, advance a ProgressGenerator once per frame and check the cancellation token
 * before each frame. Both report 100 in a finally block, so progress reaches its end on success,
 * cancellation or exception. GetFrame must be assigned before either export runs, and frames for
 * which it returns null are skipped without a file or video frame.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.ImageViewer;
using RENRIVAN.ImageApplications.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.Models.MediaExporter
{
    public class MediaExporter
    {
        /// <summary>
        /// Called once per frame during export; a null result skips that frame instead of failing
        /// the export.
        /// </summary>
        public Func<ModelFrame, BitmapSource> GetFrame { get;  set; }
        public void ExportMovie(List<ModelFrame> frames,
            bool useMp4format,
            string filePath,
            double frameRate,
            bool useQualityBasedVBR,
            int quality,
            int dataRateKbps,
            CancellationToken cancel,
            IProgress<ProgressToken> progress)
        {
            if (frames == null || frames.Count <= 0)
            {
                throw new ArgumentException("Invalid parameters");
            }

            var progGen = new ProgressGenerator(progress);
            progGen.Report("Exporting...");
            try
            {
                using (var movieCreator = new VideoCreator(filePath))
                {
                    // The rate is passed as a fraction with denominator 2 so half-frame rates
                    // survive the integer cast: 12.5 fps becomes 25/2, while 29.97 becomes
                    // (int)59.94 = 59, giving 29.5 fps.
                    movieCreator.FpsNum = (int)(frameRate * 2);
                    movieCreator.FpsDenom = 2;
                    movieCreator.Format = useMp4format ? VideoCreator.Formats.MPEG4 : VideoCreator.Formats.AVI;
                    // Only one of quality and dataRateKbps is used, depending on the rate control
                    // mode; the other argument is ignored.
                    if (useQualityBasedVBR)
                    {
                        movieCreator.RateControlMode = VideoCreator.RateControlModes.QualityBasedVBR;
                        movieCreator.Quality = quality;
                    }
                    else
                    {
                        movieCreator.RateControlMode = VideoCreator.RateControlModes.Cbr;
                        movieCreator.DataRateKbps = dataRateKbps;
                    }

                    // Prepares one tick per frame, matching the Tick(1) call made for each frame
                    // in the loop.
                    progGen.PrepareTicks(frames.Count, 100);
                    foreach (ModelFrame frame in frames)
                    {
                        // Cancellation throws out of the using block, so the VideoCreator is
                        // disposed without Finish being called.
                        cancel.ThrowIfCancellationRequested();
                        progGen.Tick(1);
                        BitmapSource bitmap = GetFrame(frame);
                        if (bitmap != null)
                        {
                            BitmapSource source = bitmap;
                            // Frames in any other pixel format are wrapped in a converter, so
                            // AddFrame always receives Bgra32 pixels.
                            if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
                            {
                                source = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                            }

                            movieCreator.AddFrame(source);
                        }
                    }

                    movieCreator.Finish();
                }
            }
            finally
            {
                progGen.Report(100);
            }
        }

        public void ExportImages(IEnumerable<VMImageViewFrame> viewFrames,
                    ImageFileHandling.ImageFormat imageFormat,
                    string folderPath,
                    CancellationToken cancel,
                    IProgress<ProgressToken> progress)
        {
            // This list serves only the empty check and the tick count; the loop below iterates
            // viewFrames directly.
            List<ModelFrame> frames = viewFrames.Select(f=>f.Model.Frame).ToList();
            if (frames == null || frames.Count <= 0)
            {
                throw new ArgumentException("Invalid parameters");
            }

            var progGen = new ProgressGenerator(progress);
            progGen.Report("Exporting...");
            try
            {
                // Names are built for every view frame before the loop, keyed by view frame, so
                // each lookup below finds its entry.
                Dictionary<VMImageViewFrame, string> fileNames = CreateFileNames(viewFrames);
                progGen.PrepareTicks(frames.Count, 100);
                foreach (VMImageViewFrame viewFrame in viewFrames)
                {
                    cancel.ThrowIfCancellationRequested();
                    progGen.Tick(1);
                    var bitmap = GetFrame(viewFrame.Model.Frame);
                    if (bitmap != null)
                    {
                        // View frames sharing well name, position number and timepoint index get
                        // the same name, so a later save targets the same path as an earlier one.
                        string filePath = folderPath + "\\" + fileNames[viewFrame] + imageFormat.Extension;
                        ImageFileHandling.SaveBitmapAsImage(filePath, bitmap, imageFormat);
                    }
                }
            }
            finally
            {
                progGen.Report(100);
            }
        }

        Dictionary<VMImageViewFrame, string> CreateFileNames(IEnumerable<VMImageViewFrame> viewFrames)
        {
            var fileNames = new Dictionary<VMImageViewFrame, string>();
            foreach(VMImageViewFrame viewFrame in viewFrames)
            {
                // For example, well name B3, NumberInWellPlusOne 2 and timepoint index 5 give
                // "Well B3-2 5".
                string fileName = $"Well {viewFrame.Position.WellName}-{viewFrame.Position.NumberInWellPlusOne} {viewFrame.Timepoint.Index}";
                fileName = RemoveInvalidFileNameChars(fileName);
                fileNames[viewFrame] = fileName;
            }
            return fileNames;
        }

        /// <summary>
        /// Deletes every character the platform reports as invalid in file names, one Replace per
        /// character; "Well A/1-1 0" becomes "Well A1-1 0" where '/' is invalid.
        /// </summary>
        string RemoveInvalidFileNameChars(string fileName)
        {
            string invalid = new string(System.IO.Path.GetInvalidFileNameChars());
            for (int index = 0; index < invalid.Length; index++)
            {
                char c = invalid[index];
                fileName = fileName.Replace(c.ToString(), "");
            }
            return fileName;
        }
    }
}
