/*
 * Writes a list of frames out in one of three ways: as one image file per frame, as a movie
 * through VideoCreator, or as an AVI file through AviManager. Callers must set GetFrame first,
 * because every export method calls it once per frame to render the bitmap. Each method checks the
 * cancellation token before every frame and ticks progress once per frame. Each also reports 100
 * in a finally block, so the progress display completes even after cancellation or an exception.
 * Image export names its files through CreateFileNames, and AVI export turns each frame into a
 * System.Drawing bitmap of one fixed size through BitmapFromBitmapSource.
 */
using AviFile;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Holds no state except the GetFrame callback, so one instance can run repeated exports with
    /// the same renderer.
    /// </summary>
    public class FrameExporter
    {
        /// <summary>
        /// Chosen by the caller for DoMovieExport, which passes H264_MPEG4_AVC on to VideoCreator
        /// and maps every other value to VideoCreator's WMV9 format.
        /// </summary>
        public enum MovieFormat
        {
            H264_MPEG4_AVC,
            WindowsMediaVideo9,
            Uncompressed,
        }

        /// <summary>
        /// Renders a frame to a bitmap and is required by all three export methods, which throw
        /// ArgumentException when it is null. Image and AVI export skip any frame for which it
        /// returns null.
        /// </summary>
        public Func<ModelFrame, BitmapSource> GetFrame { get; set; }

        public void DoImageExport(List<ModelFrame> frames, string folderPath, bool appendComments, ImageFileHandling.ImageFormat format,
                                    System.Threading.CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Empty input or a missing renderer fails before any progress is reported or any file
            // is written.
            if (frames == null || frames.Count == 0 || GetFrame == null)
            {
                throw new ArgumentException("Invalid parameters");
            }

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.Report("Exporting...");
            try
            {
                // Names for all frames are settled before the first file is saved, so a collision
                // found late cannot leave files named by two different schemes.
                Dictionary<ModelFrame, string> fileNames = CreateFileNames(frames);
                prog.PrepareTicks(frames.Count, 100);

                foreach (ModelFrame frame in frames)
                {
                    cancel.ThrowIfCancellationRequested();

                    // The tick comes before rendering, so a frame that renders to null still
                    // advances the progress.
                    prog.Tick(1);

                    BitmapSource bitmap = GetFrame(frame);
                    if (bitmap != null)
                    {
                        // Example: folder "out", name "Walk - 0012", comment "left foot" and a
                        // format whose Extension is ".png" give "out\Walk - 0012 - left foot.png".
                        // A comment that is empty after stripping invalid characters and trimming
                        // adds nothing.
                        string path = folderPath + "\\" + fileNames[frame];
                        if (appendComments)
                        {
                            string comment = RemoveInvalidFileNameChars(frame.Comment).Trim();
                            if (comment.Length > 0)
                            {
                                path += " - " + comment;
                            }
                        }
                        // Extension is appended exactly as it is, so any separating dot has to
                        // come from format.Extension itself.
                        path += format.Extension;

                        ImageFileHandling.SaveBitmapAsImage(path, bitmap, format);
                    }
                }
            }
            finally
            {
                // Runs on success, cancellation and failure alike.
                prog.Report(100);
            }
        }

        public void DoMovieExport(List<ModelFrame> frames, MovieFormat format, string filePath, int frameRate, bool qualityMode, int quality,
                                    int dataRateKbps, System.Threading.CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (frames == null || frames.Count == 0 || GetFrame == null)
            {
                throw new ArgumentException("Invalid parameters");
            }

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.Report("Exporting...");
            try
            {
                // The creator is disposed at the end of the using block whether or not Finish was
                // reached.
                using (VideoCreator creator = new VideoCreator(filePath))
                {
                    // The rate is passed as the fraction frameRate/1, so only whole frames per
                    // second are possible here.
                    creator.FpsNum = frameRate;
                    creator.FpsDenom = 1;
                    creator.Format = (format == MovieFormat.H264_MPEG4_AVC) ? VideoCreator.Formats.H264_MPEG4_AVC : VideoCreator.Formats.WMV9;
                    // Quality mode and constant bit rate are exclusive. Only the setting that
                    // belongs to the chosen mode is passed on, and the other argument is ignored.
                    if (qualityMode)
                    {
                        creator.RateControlMode = VideoCreator.RateControlModes.Quality;
                        creator.Quality = quality;
                    }
                    else
                    {
                        creator.RateControlMode = VideoCreator.RateControlModes.CBR;
                        creator.DataRateKbps = dataRateKbps;
                    }

                    prog.PrepareTicks(frames.Count, 100);

                    foreach (ModelFrame frame in frames)
                    {
                        cancel.ThrowIfCancellationRequested();

                        prog.Tick(1);

                        BitmapSource bitmap = GetFrame(frame);

                        // Frames not already in Bgra32 are wrapped in a converting view, so every
                        // frame reaches AddFrame in the same 32-bit layout.
                        if (bitmap.Format != PixelFormats.Bgra32)
                        {
                            bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                        }

                        creator.AddFrame(bitmap);
                    }

                    // Finish is reached only after every frame was added. Cancellation skips it
                    // and goes straight to disposal.
                    creator.Finish();
                }
            }
            finally
            {
                prog.Report(100);
            }
        }

        public void DoMovieExportAVI(List<ModelFrame> frames, string filePath, double frameRate, bool compress,
                                        System.Threading.CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (frames == null || frames.Count == 0 || GetFrame == null)
            {
                throw new ArgumentException("Invalid parameters");
            }

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.Report("Exporting...");
            AviManager aviManager = null;
            try
            {
                VideoStream aviStream = null;
                int width = 0;
                int height = 0;

                // Any existing file at the target path is deleted before AviManager is constructed
                // on it.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                aviManager = new AviManager(filePath, false);
                prog.PrepareTicks(frames.Count, 100);

                foreach (ModelFrame frame in frames)
                {
                    cancel.ThrowIfCancellationRequested();

                    prog.Tick(1);

                    BitmapSource bitmap = GetFrame(frame);

                    if (bitmap != null)
                    {
                        // The frame size is fixed by the first non-null bitmap. Every later frame
                        // is scaled to that size by BitmapFromBitmapSource, even if its own size
                        // differs.
                        if (width == 0 || height == 0)
                        {
                            if (!compress)
                            {
                                // Without compression, both sides are rounded up to a multiple of
                                // 8: a 637x401 frame becomes 640x408, while 640 stays 640. The
                                // image is then stretched to that size, not padded.
                                width = (bitmap.PixelWidth + 7) & ~7;
                                height = (bitmap.PixelHeight + 7) & ~7;
                            }
                            else
                            {
                                width = bitmap.PixelWidth;
                                height = bitmap.PixelHeight;
                            }
                        }
                        Bitmap bmp = BitmapFromBitmapSource(bitmap, width, height);
                        // The first usable frame is handed to AddVideoStream, which creates the
                        // stream with it; every later frame goes through AddFrame.
                        if (aviStream == null)
                        {
                            if (compress)
                            {
                                // Compression options are built once, for the first frame only.
                                // The FOURCC strings are converted with mmioStringToFOURCC, and no
                                // extra format or parameter buffers are passed.
                                Avi.AVICOMPRESSOPTIONS opts = new Avi.AVICOMPRESSOPTIONS();
                                opts.cbFormat = 0;
                                opts.cbParms = 0;
                                opts.dwBytesPerSecond = 0;
                                opts.dwFlags = 8;
                                opts.dwInterleaveEvery = 4;
                                opts.dwKeyFrameEvery = 0;
                                opts.dwQuality = 10000;
                                opts.fccHandler = (uint)Avi.mmioStringToFOURCC("MSVC", 0);
                                opts.fccType = (uint)Avi.mmioStringToFOURCC("vids", 0);
                                opts.lpFormat = IntPtr.Zero;
                                opts.lpParms = IntPtr.Zero;

                                aviStream = aviManager.AddVideoStream(opts, frameRate, bmp);
                            }
                            else
                            {
                                aviStream = aviManager.AddVideoStream(false, frameRate, bmp);
                            }
                        }
                        else
                        {
                            aviStream.AddFrame(bmp);
                        }
                        // Each converted bitmap is disposed straight after it has been handed
                        // over.
                        bmp.Dispose();
                    }
                }
            }
            finally
            {
                // aviManager stays null if the constructor failed, so Close is called only on a
                // manager that exists; it also runs after cancellation.
                if (aviManager != null)
                {
                    aviManager.Close();
                }
                prog.Report(100);
            }
        }

        /// <summary>
        /// Produces a System.Drawing bitmap of exactly destWidth x destHeight from a WPF bitmap by
        /// encoding it as a BMP in memory and loading it back.
        /// </summary>
        private Bitmap BitmapFromBitmapSource(BitmapSource source, int destWidth, int destHeight)
        {
            Bitmap bitmap;
            using (MemoryStream stream = new MemoryStream())
            {
                // A source not in Bgr24 is converted first, which drops any alpha channel before
                // encoding.
                if (source.Format != PixelFormats.Bgr24)
                {
                    FormatConvertedBitmap conv = new FormatConvertedBitmap();
                    conv.BeginInit();
                    conv.Source = source;
                    conv.DestinationFormat = PixelFormats.Bgr24;
                    conv.EndInit();

                    source = conv;
                }

                BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(stream);
                // The loaded bitmap is copied into a new 24-bit bitmap because a GDI+ bitmap built
                // from a stream depends on that stream, and the stream is disposed when the outer
                // using block ends.
                using (Bitmap loaded = new System.Drawing.Bitmap(stream))
                {
                    bitmap = new Bitmap(loaded.Width, loaded.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
                    }
                }

                // Only a size mismatch triggers the bicubic stretch. The resized bitmap uses
                // Bitmap's default 32-bit ARGB format, unlike the 24-bit copy.
                if (bitmap.Width != destWidth || bitmap.Height != destHeight)
                {
                    Bitmap newBitmap = new Bitmap(destWidth, destHeight);
                    using (Graphics g = Graphics.FromImage(newBitmap))
                    {
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.DrawImage(bitmap, 0, 0, newBitmap.Width, newBitmap.Height);
                    }
                    bitmap.Dispose();
                    bitmap = newBitmap;
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Builds one file name per frame and widens the naming scheme, starting over, whenever two
        /// names collide.
        /// </summary>
        private Dictionary<ModelFrame, string> CreateFileNames(List<ModelFrame> frames)
        {
            Dictionary<ModelFrame, string> results = new Dictionary<ModelFrame, string>();
            bool tryFolder = false;
            bool tryNumber = false;
            int i = 0;

            while (i < frames.Count)
            {
                ModelFrame frame = frames[i++];
                // Example: group "Walk" and number 12 give "Walk - 0012". With tryFolder the
                // project name is added, as in "Walk(Demo) - 0012". With tryNumber the frame's
                // 1-based position is appended (i has already been incremented), so the third
                // frame ends in "(3)".
                string fileName = frame.Group.Name + (tryFolder ? "(" + frame.Group.Project.Name + ")" : "") + " - " +
                        frame.Number.ToString("D4") + (tryNumber ? "(" + i.ToString() + ")" : "");
                fileName = RemoveInvalidFileNameChars(fileName);

                // The first duplicate switches on tryFolder and a later one switches on tryNumber.
                // Either way all names are discarded and the loop restarts at the first frame, so
                // every name follows the same scheme.
                if (results.ContainsValue(fileName))
                {
                    if (tryFolder)
                    {
                        tryNumber = true;
                    }
                    else
                    {
                        tryFolder = true;
                    }
                    results.Clear();
                    i = 0;
                }
                else
                {
                    results[frame] = fileName;
                }
            }

            return results;
        }

        /// <summary>
        /// Deletes, rather than replaces, every character that Path.GetInvalidFileNameChars
        /// reports, so "a/b" becomes "ab".
        /// </summary>
        private string RemoveInvalidFileNameChars(string fileName)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();

            foreach (char c in invalidChars)
            {
                fileName = fileName.Replace(c.ToString(), "");
            }
            return fileName;
        }
    }
}
