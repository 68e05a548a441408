/*
 * Stitches the phase images of several frames into one panorama and stores it as a new frame of
 * their group. StitchFramesInteractiveAsync filters the frames and runs StitchFrames on the thread
 * pool inside a job dialog. It turns a null result, cancellation or failure into a message or
 * null. StitchFrames wraps each frame's phase data as a tile, lets BuildPanorama place the tiles
 * and renders the result for its min, max and histogram. It then creates the frame, records the
 * panorama and its holograms, and saves the matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.ImageApplications.Stitching;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageProcessing;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Stitches the phase images of frames into a panorama frame of the same group.
    /// </summary>
    public static partial class StitchingUtils
    {
        /// <summary>
        /// Number of histogram bins stored with a panorama, as with the phase matrices.
        /// </summary>
        private const int cHistogramBins = 256;

        /// <summary>
        /// Stitches the frames with a single hologram under a job dialog. Returns the new panorama
        /// frame, or null when fewer than two such frames are given, none overlap, the user
        /// cancels or the stitching fails (the user is told).
        /// </summary>
        public static async Task<ModelFrame> StitchFramesInteractiveAsync(IEnumerable<VMFrame> frames, VMGroup group, IUIServices uiServices)
        {
            // Frames without a single hologram are dropped without notice; the two-frame minimum
            // counts only the frames that remain.
            var sources = frames.Select(f => f.Model).Where(f => f.Holographic is HolographicSingleChannel).ToList();
            if (group == null || sources.Count < 2)
            {
                uiServices.MessageBoxes.Show("Create panorama", "Select at least two frames with a hologram.");
                return null;
            }

            var job = new Job<ModelFrame>("Create panorama", true);
            job.Operation = "Stitching...";
            // Stitching runs on the thread pool, and the job's token and progress are passed to
            // it.
            job.Task = Task.Run(() => StitchFrames(sources, group.Model, job.Cancellation, job.ProgressReport));
            uiServices.JobDialogs.DialogFor(job).Show(TimeSpan.FromMilliseconds(500));
            try
            {
                ModelFrame frame = await job.Task;
                // StitchFrames returns null both when nothing overlaps and when the group creates
                // no frame.
                if (frame == null)
                {
                    uiServices.MessageBoxes.Show("Create panorama", "The selected images do not overlap.");
                }
                return frame;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                uiServices.MessageBoxes.Show("Create panorama", "The panorama could not be created.", ex.ToString(), MessageIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Stitches the frames' phase images and saves the panorama as a new frame in the group,
        /// taking the first frame's capture data. Returns null when no images overlap.
        /// </summary>
        public static ModelFrame StitchFrames(List<ModelFrame> frames, ModelGroup group, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var gen = new ProgressGenerator(progress);
            // Each tile points into its ImageData's unmanaged buffer, so the data is kept here
            // with its frame and freed only in the finally block.
            var tiles = new Dictionary<IPInputImage, (ModelFrame Frame, ImageData Data)>();
            try
            {
                foreach (ModelFrame frame in frames)
                {
                    using (ChannelImage image = frame.Holographic.GetChannelImage())
                    {
                        ImageData data = image?.GetData();
                        if (data != null && data.ValidUnmanaged)
                        {
                            var tile = new IPInputImage(data.Width, data.Height, IPImage.DataFormat.Float32, data.Data, data.DataRowStridePixels)
                                { Min = image.MinValue, Max = image.MaxValue };
                            tiles.Add(tile, (frame, data));
                        }
                        else
                        {
                            // The data of a frame without a valid image is freed at once, and that
                            // frame gets no tile.
                            data?.Dispose();
                        }
                    }
                }

                using (var builder = new PanoramaBuilder())
                {
                    CompositeImage panorama = BuildPanorama(builder, tiles.Keys, cancel, gen.ObserveTo(60).NewTokenProgress());
                    if (panorama == null)
                    {
                        return null;
                    }

                    IntSize size = builder.PanoramaSize;
                    float[] pixels = new float[size.Area];
                    // The array is pinned so the composite can write the whole panorama, width
                    // times height floats, through a raw pointer.
                    unsafe
                    {
                        fixed (float* p = pixels)
                        {
                            panorama.GetPartToBuffer(new IntRect(0, 0, size.width, size.height), (IntPtr)p, 1);
                        }
                    }
                    float min = pixels.Min(), max = pixels.Max();
                    // For example, with min 0 and max 256 the scale is 1, so 100.5 lands in bin
                    // 100 and 256 is clamped into bin 255; if all pixels are equal, every pixel
                    // lands in bin 0.
                    uint[] histogram = Histogram(pixels, min, max, cHistogramBins);
                    // This is the last cancellation point; after it, the frame and the database
                    // entries are written without further checks.
                    cancel.ThrowIfCancellationRequested();
                    gen.Report(70, "Saving...");

                    // Only frames that BuildPanorama placed supply the capture data and the
                    // hologram list; the first of them supplies the take, time point, well and
                    // position.
                    var usedFrames = builder.GetInputImagesUsed().Select(t => tiles[t].Frame).ToList();
                    ModelFrame first = usedFrames.First();
                    // The new frame copies the first used frame's capture data but uses
                    // ProductCodes.Universal instead of that frame's product code.
                    ModelFrame newFrame = group.CreateNewFrame(DateTime.Now, "Panorama", first.Take, first.TimePoint, first.VesselName,
                        first.WellID, first.PositionX, first.PositionY, first.PositionFocus, first.WellPositionIndex,
                        ProductCodes.Universal, first.ProductSerial, first.ProductStageSerial);
                    if (newFrame == null)
                    {
                        return null;
                    }

                    ImageDB db = group.Database;
                    int panoramaID = db.DB.PIPanoramas.Add(new PIPanorama { FrameID = newFrame.ID, Type = 0, PosX = 0, PosY = 0 });
                    db.DB.PIPanoramaHolograms.Add(usedFrames.Select(f => new PIPanoramaHologram
                        { PanoramaID = panoramaID, HologramID = ((HolographicSingleChannel)f.Holographic).HologramID }).ToList());
                    // The callback fills each rectangle the matrix asks for from the composite;
                    // min, max and histogram come from the full render above.
                    db.SaveImageObject(ImageDB.ImageObjectClass.Panorama, panoramaID, ImageDBNewImageObject.CreateLargeFloatMatrix(
                        size.width, size.height,
                        (rect, buffer) => panorama.GetPartToBuffer(new IntRect(rect), buffer, 1),
                        min, max, histogram, null));
                    gen.Report(95);

                    HolographicPanoramaChannel channel = newFrame.AddHolographicPanoramaChannel(panoramaID);
                    // Coloring is copied from the first used frame only when the panorama channel
                    // was created.
                    channel?.SaveColoringFrom(first.Holographic);
                    return newFrame;
                }
            }
            finally
            {
                // Runs on return, on cancellation and on failure. The builder's using block has
                // already disposed the builder, so the tile buffers are freed after it is done
                // with them, and progress reaches 100 in every case.
                foreach (var tile in tiles.Values)
                {
                    tile.Data.Dispose();
                }
                gen.Report(100);
            }
        }
    }
}
