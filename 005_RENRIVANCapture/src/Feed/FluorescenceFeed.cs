/*
 * Drives fluorescence imaging relative to a holographic stage position. Each capture adds the
 * channel's XY stage difference and the configured Z offsets to HolographicStagePosition, moves
 * the stage there through SetStageFocusAsync and waits SettleTime. CaptureFrameAsync then lights
 * the LEDs and grabs the images. CaptureSingleAsync takes one frame, while CaptureContinouslyAsync
 * hands frames to a callback until the channel reports a bad status or cancel is signalled. Both
 * can finish by moving the stage 0.2 in X and Y and back. IsFlsFeedBusy is raised while the feed
 * drives the stage, and it stops single captures from overlapping.
 */
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using System;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RENRIVAN.Capture.Feed
{
   #region Fluorescence Frame Data that is Produced
    public class FluorescenceFeed :  NotifyPropertyBase
    {

        bool mIsFlsFeedBusy = false;
        IStage mStage;

        #region Helper Class
        public class FluorescenceFocusSettings
        {
            public double ZAxisOffsetMm { get; set; }
            public double ZAxisSWFocusOffsetUm { get; set; }
            public double ZAxisHolographicFocusMm { get; set; }

            /// <summary>
            /// Copies the focus values from the camera's fluorescence settings. A zero Z offset
            /// becomes -0.5 mm and a NaN holographic focus becomes 0. The software focus value is
            /// kept as is; callers divide it by 1000 where it meets the millimetre offsets.
            /// </summary>
            public FluorescenceFocusSettings(M4Settings.FluorescenceSettings flsSettings)
            {
                // these should never happen, we have done the correct validation before this point
                ZAxisOffsetMm = (flsSettings.ZAxisOffsetMm != 0) ? flsSettings.ZAxisOffsetMm : -0.5;
                ZAxisSWFocusOffsetUm = flsSettings.ZAxisSWFocusUm;
                ZAxisHolographicFocusMm = (!double.IsNaN(flsSettings.ZHolographicFocusMm)) ? flsSettings.ZHolographicFocusMm : 0;
            }
        }

        public class FluorescenceFrame
        {
            /// <summary>
            /// Public backing field for ChannelA; assigning it directly skips the histogram and
            /// min/max update done by the property setter.
            /// </summary>
            public ImageData mChannelA;
            /// <summary>
            /// 256 bins, one per 8-bit pixel value, filled by SetImageData.
            /// </summary>
            public int[] ChannelAHistogram;
            public int ChannelAMinValue;
            public int ChannelAMaxValue;
            public ImageData ChannelB;
            public DateTime CapturedAt;

            public ImageData ChannelA
            {
                get { return mChannelA; }
                set { SetImageData(value); }
            }

            public FluorescenceFrame()
            {
                ChannelAHistogram = new int[256];
            }

            public Matrix Alignment { get; set; }

            // keeps the histogram and the min/max intensity of channel A current
            private unsafe void SetImageData(ImageData data)
            {
                // Recomputes only when a different instance is assigned; assigning the same image
                // again keeps the existing statistics.
                if (mChannelA != data)
                {
                    mChannelA = data;

                    // Clears all bins so counts from a previous image don't accumulate.
                    for (int i = 0; i < 256; i++)
                    {
                        ChannelAHistogram[i] = 0;
                    }
                    // Sentinels so the first pixel sets both; for an image with zero width or
                    // height they stay at int.MinValue and int.MaxValue.
                    ChannelAMaxValue = int.MinValue;
                    ChannelAMinValue = int.MaxValue;

                    for (int y = 0; y < data.Height; y++)
                    {
                        // Reads one byte per pixel with rows packed back to back (row y starts at
                        // y * Width), so each value is 0..255 and indexes the histogram directly.
                        byte* row = (byte*)data.Data.ToPointer() + y * data.Width;
                        for (int x = 0; x < data.Width; x++)
                        {
                            int value = row[x];
                            if (value < ChannelAMinValue)
                            {
                                ChannelAMinValue = value;
                            }
                            if (value > ChannelAMaxValue)
                            {
                                ChannelAMaxValue = value;
                            }
                            ChannelAHistogram[value]++;
                        }
                    }
                }
            }
        }
        #endregion
        

        public FluorescenceImagingChannel Channel { get; set;  }
        /// <summary>
        /// Selects which channels CaptureFrameAsync grabs; both capture methods pass it through.
        /// </summary>
        public FluorescenceChannelSelection Channels { get; set; } 

        public FluorescenceFocusSettings FocusSettings { get; set; }
        /// <summary>
        /// Every fluorescence position and the wiggle move are derived from this position.
        /// </summary>
        public StagePosition HolographicStagePosition { get; set; }
        public int LedToCaptureDelayMs { get; set; }   // time to wait before snapping image after LED has been turned on
        /// <summary>
        /// Pause after a stage move before capturing; skipped when zero or negative. The
        /// constructor sets 200 ms.
        /// </summary>
        public TimeSpan SettleTime { get; set; }

        public bool IsFlsFeedBusy {
            get { return mIsFlsFeedBusy; }
            private set { SetProperty(ref mIsFlsFeedBusy, value); }
        }

        /// <summary>
        /// When false, the continuous loop does not move to the fluorescence position and neither
        /// capture does the closing wiggle; the single capture still moves to the fluorescence
        /// position.
        /// </summary>
        public bool AlignmentStageMoveEnabled { get; set; } = true;

        /// <summary>
        /// Throws ArgumentException when the instrument provides no fluorescence channel or no
        /// stage. Focus values are copied once here from the camera settings.
        /// </summary>
        public FluorescenceFeed(IHoloMonitorM4 instrument) : base() {
            Channel = instrument.GetFluorescenceChannel() ?? throw new ArgumentException("No fluorescence channel");
            mStage = instrument.GetStage() ?? throw new ArgumentException("No stage");
            FocusSettings = new FluorescenceFocusSettings(Channel.Camera.Settings);
            SettleTime = TimeSpan.FromMilliseconds(200);
            LedToCaptureDelayMs = 0;
        }

        // intended for external clients
        // internal clients will position the stage for you, a different process entirely than taking the image
        // consumed by the final review controller, to position the control where the image is being taken
        public StagePosition GetFlsStagePosition(bool includeSwFocus)
        {
            // Example: holographic Z 10.0 mm, ZAxisOffsetMm -0.5 and software focus 20 µm give Z
            // 9.48 with includeSwFocus and 9.5 without; X and Y are shifted by FlsStageDiff in
            // both cases.
            Point stageDiff = Channel.FlsStageDiff;
            
            if(includeSwFocus)
            {
                return new StagePosition(HolographicStagePosition.X + stageDiff.X, HolographicStagePosition.Y + stageDiff.Y,
                     HolographicStagePosition.Z + FocusSettings.ZAxisOffsetMm - FocusSettings.ZAxisSWFocusOffsetUm / 1000.0);
            }
            else
            {
                return new StagePosition(HolographicStagePosition.X + stageDiff.X, HolographicStagePosition.Y + stageDiff.Y,
                    HolographicStagePosition.Z + FocusSettings.ZAxisOffsetMm );
            }
        }


        /// <summary>
        /// Clears the busy flag, which otherwise stays set if a capture stops between raising and
        /// lowering it.
        /// </summary>
        public void ResetCaptureLogic()
        {
            IsFlsFeedBusy = false;
        }

        /// <summary>
        /// Returns null without touching the stage when the stage is still moving or the busy flag
        /// is set. Otherwise it moves to the fluorescence position regardless of
        /// AlignmentStageMoveEnabled, waits SettleTime and captures the selected Channels.
        /// </summary>
        public async Task<FluorescenceFrame> CaptureSingleAsync() {
            Point flsStageDiff = Channel.FlsStageDiff;

            FluorescenceFrame frame = null;
            if(mStage.InPosition && !IsFlsFeedBusy) {
                IsFlsFeedBusy = true;

                // internal logic to decide if we have to move the stage
                StagePosition flsPosition = new StagePosition(HolographicStagePosition.X + flsStageDiff.X, HolographicStagePosition.Y + flsStageDiff.Y, 
                    HolographicStagePosition.Z + FocusSettings.ZAxisOffsetMm - FocusSettings.ZAxisSWFocusOffsetUm / 1000.0);

                await SetStageFocusAsync(flsPosition);


                if(SettleTime > TimeSpan.Zero) {
                     await Task.Delay(SettleTime);       // careful with the await/configure awaiter
                }

                frame = await CaptureFrameAsync(Channels);

                // wiggle the stage
                // this puts the stage back into a communication state
                if(mStage.InPosition && AlignmentStageMoveEnabled) {
                    // The flag stays raised through the wiggle and drops only once the stage is
                    // back at HolographicStagePosition.
                    IsFlsFeedBusy = true;
                    // Shifts X and Y by 0.2 from the holographic position; the next call returns
                    // there, so the stage ends where the feed started from.
                    StagePosition wiggle = new StagePosition(HolographicStagePosition.X + 0.2, HolographicStagePosition.Y + 0.2, HolographicStagePosition.Z);
                    await SetStageFocusAsync(wiggle);
                    await SetStageFocusAsync(HolographicStagePosition);
                 }
                 IsFlsFeedBusy = false;
            } else {
                Console.WriteLine("FluorescenceFeed: Skipping fluorescence single capture as stage is moving");
            }
            return frame;
        }

        /// <summary>
        /// Loops until VerifyCapture reports a non-OK status after a frame, or until cancel throws
        /// OperationCanceledException. While the stage is moving it polls every 100 ms without
        /// capturing.
        /// </summary>
        public async Task CaptureContinouslyAsync(CancellationToken cancel, Func<FluorescenceFrame, Task> frameReady)
      {
            frameReady = frameReady ?? throw new ArgumentException();
            // Remembered so the finally block can put LED 1 back however the loop ends.
            bool led1On = Channel.Led1On;

            bool captureError = false;

            try
            {
                while(!captureError)
                {
                    if (mStage.InPosition)
                    {
                        System.Windows.Point flsStageDiff = Channel.FlsStageDiff;

                        StagePosition flsPosition = new StagePosition(HolographicStagePosition.X + flsStageDiff.X, HolographicStagePosition.Y + flsStageDiff.Y,
                            HolographicStagePosition.Z + FocusSettings.ZAxisOffsetMm - FocusSettings.ZAxisSWFocusOffsetUm / 1000.0);

                        // Checked before and after the move, so a cancel during positioning stops
                        // the loop before an image is taken.
                        cancel.ThrowIfCancellationRequested();

                        // Moves only when the stage isn't already at the fluorescence position, so
                        // repeated frames at the same spot skip both the move and the settle
                        // delay.
                        if(!IsStageAtFlsPosition(flsPosition) && AlignmentStageMoveEnabled)
                        {
                            IsFlsFeedBusy = true;
                            await SetStageFocusAsync(flsPosition);
                            IsFlsFeedBusy = false;

                            if (SettleTime > TimeSpan.Zero)
                            {
                                await Task.Delay(SettleTime);       // careful with the await/configure awaiter
                            }
                        }

                        cancel.ThrowIfCancellationRequested();

                        Func<FluorescenceFrame, Task> onFrame = frameReady;
                        // The callback is awaited before the status check, so a slow consumer
                        // slows the loop; the 500 ms pause after each frame paces it further.
                        await onFrame(await CaptureFrameAsync(Channels));
                        captureError = !VerifyCapture();
                        await Task.Delay(500);
                    }
                    else
                    {
                        await Task.Delay(100);
                    }
                }
            }
            finally
            {
                // restore it manually
                Channel.Led1On = led1On;

                // Runs on error, on cancellation and on normal exit. Because it awaits stage
                // moves, any exception surfaces only after the wiggle completes.
                if (mStage.InPosition && AlignmentStageMoveEnabled)
                {
                    #region Logic to Wiggle the Stage
                    // wiggle the stage - this restores proper internal state, due to the object being previously in an unknown state
                    // we could also do a homing here, but that could take a while
                    
                    IsFlsFeedBusy = true;
                    StagePosition wiggle = new StagePosition(HolographicStagePosition.X + 0.2, HolographicStagePosition.Y + 0.2, HolographicStagePosition.Z);
                    await SetStageFocusAsync(wiggle);

                    await SetStageFocusAsync(HolographicStagePosition);

                    IsFlsFeedBusy = false;
                    #endregion
                }
            }

           
      }

        private bool IsStageAtFlsPosition(StagePosition focusPosition)
        {
            // The stage counts as in place only when all three axes agree under
            // CommonUtils.ApproximatelyEqual with this ratio.
            double ratio = 0.00001;     // a bit more percise than in other classes
            return (CommonUtils.ApproximatelyEqual(mStage.CurrentPosition.X, focusPosition.X, ratio) &&
                    CommonUtils.ApproximatelyEqual(mStage.CurrentPosition.Y, focusPosition.Y, ratio) &&
                    CommonUtils.ApproximatelyEqual(mStage.CurrentPosition.Z, focusPosition.Z, ratio));                
        }

      /// <summary>
      /// Saves both LED states, lights only the LED for the channel being grabbed, and restores the
      /// saved states at the end. A selection of 0 is treated as channel A alone; Both grabs A and
      /// then B in sequence.
      /// </summary>
      private async Task<FluorescenceFrame> CaptureFrameAsync(FluorescenceChannelSelection channels) {
            bool led1On = Channel.Led1On;
            bool led2On = Channel.Led2On;

            var frame = new FluorescenceFrame();

            if ((channels == 0) || (channels == FluorescenceChannelSelection.Both)) {
                // With AutoLedOn the LED is forced on; otherwise it keeps its current state.
                Channel.Led1On = Channel.AutoLedOn ? true : led1On;
                Channel.Led2On = false;

                // this code is temporary
                // eventually all defocus issues will be taken care of by the holographic reconstruction
                {
                    M4EmulatedFlsCamera camera = Channel.Camera as M4EmulatedFlsCamera;
                    if (camera != null)
                    {
                        // Applies to the emulated camera only: the offset becomes ZAxisOffsetMm +
                        // 0.45, e.g. -0.05 for the -0.5 default.
                        camera.OffsetFromOptimalFocus = FocusSettings.ZAxisOffsetMm - -0.45;
                    }
                }

                await Task.Delay(LedToCaptureDelayMs);
                // The camera read runs on the thread pool so the caller isn't blocked during the
                // exposure.
                frame.ChannelA = await Task.Run(() => { return Channel.GetCameraImage(); });    // internally this call will need transformed data
            }
            if (channels == FluorescenceChannelSelection.B || channels == FluorescenceChannelSelection.Both) {
                Channel.Led1On = false;
                Channel.Led2On = Channel.AutoLedOn ? true : led2On;
                frame.ChannelB = await Task.Run(() => { return Channel.GetCameraImage(); });
            }

            frame.CapturedAt = DateTime.Now;
            
            // retreive the exported alignment
            // it happens fully independent of the stage
            frame.Alignment = Channel.Alignment;


            Channel.Led1On = led1On;
            Channel.Led2On = led2On;
            return frame;
      }

      private bool VerifyCapture() {
         // Only CaptureStatus.OK keeps the continuous loop running.
         return Channel.Status == FluorescenceImagingChannel.CaptureStatus.OK;
      }

      /// <summary>
      /// Does nothing while the stage reports not in position, so a move requested during travel is
      /// skipped. No cancellation token is passed, so each move runs to completion.
      /// </summary>
      private async Task SetStageFocusAsync(StagePosition position) {
         if (mStage.InPosition) {
            await mStage.GotoAsync(position, default(CancellationToken));
         }
      }
   }
   #endregion

}
