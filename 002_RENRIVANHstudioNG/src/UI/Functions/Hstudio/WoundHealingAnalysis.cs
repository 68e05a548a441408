/*
 * Wound-healing analysis over a set of image frames: each frame's holographic channel image is
 * segmented to count cell-free gap pixels, which become a WoundHealingFrameResult of gap width and
 * covered and free areas. Update walks all frames and calls ProcessFrame, which fills in default
 * settings from the frame analysis provider when a frame has none and computes a result only for
 * frames flagged NeedResult. Frame additions are filtered by database, and changes to a frame's
 * Included or Segmentation properties set UpdateRequired. Saving, reverting and loading from file
 * throw NotSupportedException.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageDatabase;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class WoundHealingAnalysis : DataAnalysis
    {
        IFrameAnalysisProvider mFrameAnalysisProvider;
        SegmentationUserSettings mDefaultSegmentationSettings;

        public List<WoundHealingAnalysisFrame> SourceAnalysisFrames
        {
            get
            {
                // Builds a new filtered list from mFrames on every access; Update reads it twice.
                return mFrames.OfType<WoundHealingAnalysisFrame>().ToList();
            }
        }

        public WoundHealingAnalysis(ImageDB database, IFrameAnalysisProvider frameAnalysisProvider, SegmentationStore segmentationStore, SynchronizationContext context)
            : base(database, segmentationStore, context)
        {
            mFrameAnalysisProvider = frameAnalysisProvider;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        #region Analysis methods

        public void Update(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var generator = new ProgressGenerator(progress);
      
            try
            {
                generator.Report(0, "Analyzing...");

                // for each frame, check if it needs an update
                generator.PrepareTicks(SourceAnalysisFrames.Where(f => f.NeedResult).Count(), 100);
                // Every frame passes through ProcessFrame; frames that already have settings and a
                // result return without work.
                foreach (var frame in SourceAnalysisFrames)
                {
                    // Cancellation is checked only between frames; results already set stay, and
                    // UpdateRequired keeps its value.
                    cancel.ThrowIfCancellationRequested();
                    ProcessFrame(frame);
                    generator.Tick("Analyzing frame "+frame.Frame.Number, 1);
                }

                // Reached only when every frame was processed without an exception.
                UpdateRequired = false;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so progress ends at 100 in each
                // case.
                generator.Report(100);
            }
        }

        #endregion

        #region Persistence methods

        public override void Save(string filePath)
        {
            throw new NotSupportedException();
        }
        
        public override void Revert(string filePath, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            throw new NotSupportedException();
        }

        public static WoundHealingAnalysis LoadFromFile(string filePath)
        {
            throw new NotSupportedException();
        }
        #endregion

        public void TriggerUpdate()
        {
            // Only sets the flag; the next Update recomputes just the frames whose NeedResult is
            // true.
            UpdateRequired = true;
        }

        public SegmentationUserSettings GetDefaultSettings(WoundHealingAnalysisFrame frame)
        {
            // Defaults are looked up per model frame through the provider.
            return mFrameAnalysisProvider.GetDefaultSettings(frame.Frame).SegmentationSettings;
        }

        protected override DataAnalysisFrame AddFrameInternal(ModelFrame frame)
        {
            // Returns null, adding nothing, for a frame already present, a null frame, or one
            // whose database GUID differs from this analysis's database.
            if (HasSourceFrame(frame) || frame == null || frame.Database.GUID != mDatabase.GUID)
            {
                return null;
            }

            var aframe = new WoundHealingAnalysisFrame(frame);
            // The handler is attached before the frame joins mFrames, so its property changes from
            // then on reach the analysis.
            aframe.PropertyChanged += HandleFramePropertyChanged;
            mFrames.Add(aframe);

            return aframe;
        }

        protected override void OnFramePropertyChanged(DataAnalysisFrame frame, PropertyChangedEventArgs e)
        {
            // Any other property name leaves UpdateRequired unchanged.
            if(e.PropertyName.Equals("Included"))
            {
                UpdateRequired = true;
            }
            else if(e.PropertyName.Equals("Segmentation"))
            {
                UpdateRequired = true;
            }
        }

        #region private methods

        private void ProcessFrame(WoundHealingAnalysisFrame frame)
        {
            // SetSettings also sets NeedResult, so a frame that just received defaults is computed
            // below.
            if (frame.SegmentationSettings == null)
            {
                frame.SetSettings(GetDefaultSettings(frame));
            }

            if (frame.NeedResult)
            {
                var hSettings = frame.SegmentationSettings.ToHandlerSettings();

                using (var sh = new SegmentationHandler())
                {
                    var mfFrame = frame.Frame;
                    var ci = mfFrame.Holographic.GetChannelImage();

                    // Without a channel image the frame keeps NeedResult true, so the next Update
                    // tries it again.
                    if (ci == null)
                        return;

                    var origImg = ci.GetData();
                    // Only valid 32-bit float grayscale data is segmented; anything else is
                    // disposed and skipped, again leaving NeedResult true.
                    if (origImg == null || !origImg.ValidUnmanaged || origImg.Format != System.Windows.Media.PixelFormats.Gray32Float)
                    {
                        if(origImg != null)
                        {
                            origImg.Dispose();
                        }
                        ci.Dispose();
                        return;
                    }

                    // The handler gets the pixel buffer with its row stride in pixels and the
                    // channel's value range as Min and Max.
                    sh.SetImage(new RENRIVAN.ImageProcessing.IPImage(origImg.Width
                                                                , 
                                                                origImg.Height
                                                                , RENRIVAN.ImageProcessing.IPImage.DataFormat.Single
                                                                , origImg.Data
                                                                , origImg.DataRowStridePixels)
                    {
                        Min = ci.MinValue,
                        Max = ci.MaxValue
                    });

                    // Both steps run with CancellationToken.None, so a frame in progress is not
                    // interrupted; the gap pixel count is read only after UpdateCellRegion.
                    sh.Update(hSettings
                        , SegmentationHandler.UpdateMode.Mode2Partial
                        , CancellationToken.None);
                    
                    sh.UpdateCellRegion(CancellationToken.None);

                    // The gap pixel count is turned into µm² with the channel's scale; the frame's
                    // area and width give the percentages and gap width.
                    WoundHealingFrameResult res = new WoundHealingFrameResult(sh.GetCellRegionGapPixelCount()
                                                                            , ci.AreaUm2
                                                                            , ci.WidthUm
                                                                            , ci.XYscaleUmPerPixel);
                    // SetResult clears NeedResult, so this frame is skipped on later updates until
                    // new settings arrive.
                    frame.SetResult(res);

                    origImg.Dispose();
                    ci.Dispose();
                }
            }
        }

        #endregion

    }
}
