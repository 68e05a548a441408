/*
 * View model for exporting the viewer's included frames as an MP4 or WMV movie, using state it
 * sets on its VMMediaExport base. The constructor takes a snapshot of the frames, builds colored,
 * gray and, when fluorescence frames exist, green thumbnails, and routes the exporter's frame
 * callback to the UI dispatcher. ExportMovieCommand runs ExportMovie, which asks for a file name,
 * checks the path and closes the view. ExportMovie then runs MediaExporter.ExportMovie on a worker
 * task under a job dialog and deletes the partial file on cancel or error.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Models.MediaExporter;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageProcessing;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    public class VMMovieExport : VMMediaExport
    {
        /// <summary>
        /// SelectedFrameRateIndex indexes this 27-entry array directly, so it must stay within 0 to
        /// 26.
        /// </summary>
        public static double[] fpsValues = new double[] { 0.5, 0.75, 1, 1.5, 2.0, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24, 30, 36, 48, 60 };

        private const string mDefaultMovieName = "App Suite Movie";
        private string mMovieFileName;

        /// <summary>
        /// For example, 40 included frames at the default 8 fps give 5 seconds.
        /// </summary>
        public double MovieTimeInSeconds
        {
            get { return NumIncludedframes / SelectedFrameRate; }
        }

        /// <summary>
        /// Index 10 selects 8 fps.
        /// </summary>
        private int mSelectedFrameRateIndex = 10;
        /// <summary>
        /// The setter raises notifications only for the two values derived from the index, not for
        /// SelectedFrameRateIndex itself.
        /// </summary>
        public int SelectedFrameRateIndex
        {
            get { return mSelectedFrameRateIndex; }
            set
            {
                mSelectedFrameRateIndex = value;
                NotifyPropertyChanged("SelectedFrameRate");
                NotifyPropertyChanged("MovieTimeInSeconds");
            }
        }

        public double SelectedFrameRate
        {
            get { return fpsValues[SelectedFrameRateIndex]; }
        }

        private bool mIsMp4Selected = true;
        public bool IsMp4Selected
        {
            get { return mIsMp4Selected; }
            set
            {
                // On a format change the stored name loses its old extension and any directory
                // part, so the save dialog is not offered an extension from the previous format.
                if (SetProperty(ref mIsMp4Selected, value, "IsMp4Selected"))
                {
                    mMovieFileName = Path.GetFileNameWithoutExtension(mMovieFileName);
                }
            }
        }

        private bool mIsQualityBasedVBRSelected = true;
        public bool IsQualityBasedVBRSelected
        {
            get { return mIsQualityBasedVBRSelected; }
            set { SetProperty(ref mIsQualityBasedVBRSelected, value, "IsQualityBasedVBRSelected"); }
        }

        private double mSelectedQuality = 75;
        public double SelectedQuality
        {
            get { return mSelectedQuality; }
            set { SetProperty(ref mSelectedQuality, value, "SelectedQuality"); }
        }

        private int mAverageBitrateKbps = 16000;
        public int AverageBitrateKbps
        {
            get { return mAverageBitrateKbps; }
            set { SetProperty(ref mAverageBitrateKbps, value, "AverageBitrateKbps"); }
        }

        /// <summary>
        /// Overridden so that a change to this base setting also refreshes MovieTimeInSeconds.
        /// </summary>
        public override bool Is2DFlsImageSelected
        {
            get => base.Is2DFlsImageSelected;
            set
            {
                base.Is2DFlsImageSelected = value;
                NotifyPropertyChanged("MovieTimeInSeconds");
            }
        }

        public VMMovieExport(VMImageView imageView, IUIServices uiServices, string suggestedFileName = mDefaultMovieName)
        {
            // Init the base
            mImageView = imageView;
            // ToList fixes the set of frames at construction, but Where is deferred, so
            // IncludeInExport is checked again each time mAllFrames is enumerated.
            mAllFrames = imageView.Frames.ToList().Where(f => f.IncludeInExport);
            mFrameView3D = imageView.FrameView;
            mUIServices = uiServices;
            mMovieFileName = suggestedFileName;
            NotifyPropertyChanged("NumIncludedframes");
            // Kept so a 3D export, which rewinds the viewer to frame 0, can restore the viewer's
            // frame afterwards.
            mInitialSelectedFrameIndex = imageView.SelectedFrameIndex;

            mMediaExporter = new MediaExporter(); ;

            // EncodeFrame sets this property, which then needs to be updated on Dispatcher
            mMediaExporter.GetFrame = (frame) => Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Func<BitmapSource>(() => ExporterGetFrame(frame))) as BitmapSource;

            Thumbnail3D = mFrameView3D.GetBitmapSource();

            ChannelImage channel;
            VMImageViewFrame selectedFrame = imageView.SelectedFrame;

            // The selected frame supplies the 2D thumbnails only if it is included in the export;
            // in both branches the frame's first channel is used.
            if (mAllFrames.Contains(selectedFrame))
            {
                channel = selectedFrame.Model.Frame.Channels.First().GetChannelImage();
            }
            else // even if all frames are selected, use the first one
            {
                // First throws if no frame is included, so construction requires at least one
                // included frame.
                channel = mAllFrames.First().Model.Frame.Channels.First().GetChannelImage();
            }

            using (var channelData = channel.GetData())
            {
                // The colored thumbnail uses the selected frame's display range and palette.
                Thumbnail2D = GraphicsTools.FloatMatrixToBitmapIndexed(
                    channelData.Data,
                    channelData.DataRowStridePixels,
                    new IntRect(channelData.Rect),
                    selectedFrame.Coloring.ColorRangeMin,
                    selectedFrame.Coloring.ColorRangeMax,
                    selectedFrame.Coloring.Palette);

                // The gray thumbnail spans the channel's own min to max with 256 gray levels.
                ThumbnailGray2D = GraphicsTools.FloatMatrixToBitmapIndexed(
                    channelData.Data,
                    channelData.DataRowStridePixels,
                    new IntRect(channelData.Rect),
                    channel.MinValue,
                    channel.MaxValue,
                    BitmapPalettes.Gray256);
            }

            if (HasFlsFrames)
            {
                var flsFrame = imageView.SelectedFrames.First(f => f.Model.Frame.HasFluorescence);

                // Due to a quirk in BitmapSource.Create, we cannot use the actual FLS image coloring, hence we need to create a new palette for the FLS thumbnail.
                List<Color> flsColors = new List<Color>();
                // Palette index i maps to opaque green (0, i, 0), so byte 200 is drawn as (0, 200,
                // 0).
                for (int i = 0; i < 256; i++)
                {
                    Color newColor = new Color();
                    newColor.R = 0;
                    newColor.G = (byte)i;
                    newColor.B = 0;
                    newColor.A = 255;
                    flsColors.Add(newColor);
                }

                BitmapPalette flsPalette = new BitmapPalette(flsColors);

                flsFrame.GetFlsChannelImageAndData(out ChannelImage flsChannel, out ImageData flsData);
                // One byte per pixel, so a 512 x 512 channel copies 262144 bytes from unmanaged
                // data.
                int numBytes = flsChannel.Width * flsChannel.Height;
                byte[] bytes = new byte[numBytes];
                Marshal.Copy(flsData.Data, bytes, 0, numBytes);
                ThumbnailFls2D = BitmapSource.Create(flsChannel.Width, flsChannel.Height, 96, 96, PixelFormats.Indexed8, flsPalette, bytes, flsData.DataRowStridePixels);
            }
        }

        private async Task ExportMovie()
        {
            SaveMovieDialog dialog = new SaveMovieDialog(mUIServices.FileDialogs);

            if (IsMp4Selected)
            {
                // A blank name falls back to the default, and a null result from the dialog ends
                // the export.
                mMovieFileName = dialog.ShowMp4(string.IsNullOrWhiteSpace(mMovieFileName) ? mDefaultMovieName : mMovieFileName, this);
            }
            else
            {
                mMovieFileName = dialog.ShowWmv(string.IsNullOrWhiteSpace(mMovieFileName) ? mDefaultMovieName : mMovieFileName, this);
            }

            if (mMovieFileName == null)
            {
                return;
            }

            // Starts as Yes so that every check result other than Other goes straight to export.
            var result = MessageResult.Yes;

            // Check if we can write to file destination. Path might be null or empty or something else weird.
            ModelExportPathChecks.ExportDestinationErrors errors = ModelExportPathChecks.CheckExportFile(mMovieFileName);

            // Might still fail, but at least let the user know. Errors, including lack of write permissions should still be caught below...
            if (errors == ModelExportPathChecks.ExportDestinationErrors.Other)
            {
                result = mUIServices.MessageBoxes.Show("Export", String.Format("There might be a problem accessing the specified file path \"{0}\". Do you want to export to that path anyway?", mMovieFileName), null, MessageIcon.Warning, MessageOptions.OkCancel, MessageResult.Cancel, this);
            }

            if (result != MessageResult.Cancel)
            {
                // The export view closes before encoding, and the job dialog shows progress from
                // then on.
                CloseView(false);

                var job = new Job("Export movie", true);
                var modelFrameList = mAllFrames.Select(f => f.Model.Frame).ToList();
                bool succeeded = true;

                // A 3D export resets both the viewer's selected frame and mEncodeFrameIndex to 0
                // before encoding.
                if (Is3DImageViewSelected)
                {
                    mImageView.SelectedFrameIndex = 0;
                    mEncodeFrameIndex = 0;
                }

                try
                {
                    // Encoding runs on a worker thread while GetFrame calls back to the UI thread,
                    // so awaiting here rather than blocking keeps the dispatcher free to answer
                    // those calls.
                    job.Task = Task.Run(() => mMediaExporter.ExportMovie(modelFrameList, IsMp4Selected, mMovieFileName, SelectedFrameRate, IsQualityBasedVBRSelected, (int)SelectedQuality, AverageBitrateKbps, job.Cancellation, job.ProgressReport));
                    mUIServices.JobDialogs.DialogFor(job).Show();
                    await job.Task;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation shows no message; the partial file is deleted and any error
                    // from the delete is ignored.
                    succeeded = false;

                    // delete the incomplete movie
                    try
                    {
                        File.Delete(mMovieFileName);
                    }
                    catch { }
                }
                catch (Exception e)
                {
                    succeeded = false;
                    mUIServices.MessageBoxes.Show("Error", "An error occured during export.", e.ToString(), MessageIcon.Error);

                    // delete the incomplete movie
                    try
                    {
                        File.Delete(mMovieFileName);
                    }
                    catch { }
                }

                if (succeeded)
                {
                    mUIServices.MessageBoxes.Show("Success", "Export completed successfully.", null, MessageIcon.Information);

                    try
                    {
                        // Process.Start opens the finished file with its default handler, and a
                        // failure is only written to the console.
                        Process.Start(mMovieFileName);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("VMMovieExport: Could not start movie. " + e.ToString());
                    }
                }

                // This runs after success, cancellation or error, so the viewer goes back to the
                // frame it showed before a 3D export.
                if (Is3DImageViewSelected)
                {
                    mImageView.SelectedFrameIndex = mInitialSelectedFrameIndex;
                }
            }
        }

        public ICommand ExportMovieCommand
        {
            // A new RelayCommand is created on each read, and it can execute only while at least
            // one frame is included.
            get { return new RelayCommand(async p => await ExportMovie(), p => mAllFrames.Any()); }
        }
    }
}
