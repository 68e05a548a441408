/*
 * Combines a holographic capture with one or two fluorescence captures placed relative to it.
 * CaptureAsyncInternal takes the holographic image, or a blank placeholder when SkipHoloCapture is
 * set, and reconstructs it to get an autofocus distance. With AutoFocusEnabled, a fluorescence
 * autofocus runs when that distance strays from HolographicFocusBaseline by more than the drift
 * limit. Channel A is then captured at CapturePosition shifted by the channel's stage difference
 * and Z offsets, and channel B at CapturePosition itself. A Z found by autofocus or set by the
 * caller is kept in FlsFocusPosition and reused for later channel A captures.
 */
using RENRIVAN.Capture.Feed;
using RENRIVAN.Capture.Instrument.Imaging;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.Reconstruction;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace RENRIVAN.Capture.ImageCapture {
   // maintaining its own method of focus drift for now rather than trying to work with the channel
   // - the channel has some automatic functionality I don't want to break...but I might have to in the future, would make this easier
   public class FluorescenceAndPhaseImageCapture : SingleCorrectionalPhaseImageCapture {

      protected FluorescenceImagingChannel mFlsImaging = null;
      protected IM4FlsModule mFlsModule = null;

      // in the future I'll be able to request different fls colors separately
      private bool mTakeFlsChannelA;
      private bool mTakeFlsChannelB;

      /// <summary>
      /// Backing field; writing through FlsFocusPosition also marks the position as fixed.
      /// </summary>
      private double mFlsFocusPosition;

      /// <summary>
      /// When set, no holographic image is taken or reconstructed and no autofocus runs.
      /// </summary>
      public bool SkipHoloCapture { get; set; } = false;

      /// <summary>
      /// Only used when no fixed focus position exists; it subtracts the software focus offset from
      /// the channel A Z.
      /// </summary>
      public bool UseSwFlsFocus { get; set; } = false;

      public bool TakeFlsChannelA { get => mTakeFlsChannelA; set => mTakeFlsChannelA = value; }
      public bool TakeFlsChannelB { get => mTakeFlsChannelB; set => mTakeFlsChannelB = value; }


      public ImageData FlschannelA { get; set; } = null;
      public ImageData FlschannelB { get; set; } = null;

      public bool HasFixedFlsFocusPosition { get; private set; } = false;
      public bool AutoFocusEnabled { get; set; } = false;
      public bool HasRunAutofocus { get; set; } = false;
      /// <summary>
      /// Setting this raises HasFixedFlsFocusPosition, and nothing in this class lowers it again,
      /// so from then on channel A uses this Z instead of computing one.
      /// </summary>
      public double FlsFocusPosition {
         get => mFlsFocusPosition;
         set {
            mFlsFocusPosition = value;
            HasFixedFlsFocusPosition = true;
         }
      }

      // the base z-axis offset taken from the default settings
      // raw offset - used when not using a software focus offset value
      public double DefaultFlsOffset { get; set; } = 0;

      /// <summary>
      /// Applied to both channel captures; zero means no settle wait after a stage move.
      /// </summary>
      public TimeSpan FlsSettleTime { get; set; } = TimeSpan.Zero;

      /// <summary>
      /// Holographic autofocus distance that drift is measured against; replaced after each
      /// drift-triggered autofocus.
      /// </summary>
      public double HolographicFocusBaseline { get; set; } = 1300;   // default is 1300

      /// <summary>
      /// Allowed difference between the reconstructed focal distance and the baseline; with a
      /// baseline of 1300, values from 1260 to 1340 count as no drift.
      /// </summary>
      private float mHolographicFocusDriftLimit = 40;   // default value is 40

      /// <summary>
      /// Read from the fluorescence camera on each access.
      /// </summary>
      public double ExposureTime { get => mFlsModule.Camera.ExposureTimeMs; }
      public double GainFactor { get => mFlsModule.Camera.GainFactor; }

      public Matrix Alignment { get => mFlsImaging.Alignment; }
      public bool LogDebug { get; set; } = false;




      public FluorescenceAndPhaseImageCapture(HolographicImagingChannel imaging, FluorescenceImagingChannel flsImaging, RENRIVAN.HAL.IStage stage, IStageRoute stageRoute,
         bool useFlsChannelA, bool useFlsChannelB, IM4FlsModule flsModule) :
         
         base(imaging, stage, stageRoute) {

         mFlsImaging = flsImaging;
         mFlsModule = flsModule;

         mTakeFlsChannelA = useFlsChannelA;
         mTakeFlsChannelB = useFlsChannelB;

         FlschannelA = null;
         FlschannelB = null;

         // Red channel averaged with autofocus on; the returned AFFocalDistanceUm drives drift
         // detection and the channel A Z.
         ReconstructRequest = new HolographicFrameRequest() {
            Channel = Channels.Red,
            ChannelOption = ChannelOptions.Average,
            UseAutoFocus = true,
            FocalDistanceUm = 0,
            UseLogScale = false,
            UseBackgroundCompensation = true
         };
      }

      /// <summary>
      /// HasRunAutofocus is reset first so that it reports only on this capture; CapturedAt is
      /// stamped after all images are taken.
      /// </summary>
      protected override async Task CaptureAsyncInternal(CancellationToken cancel) {
         HasRunAutofocus = false;

         if(SkipHoloCapture) {

            // blank 8-bit grayscale placeholder in place of the holographic image
            System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Gray8;
            int width = 1024;
            int height = 1024;
            // Row size in bytes, rounded up: (1024 * 8 + 7) / 8 = 1024, so the buffer holds 1024 *
            // 1024 zero bytes, an all-black image.
            int stride = (width * format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[stride * height];
            Image = new ImageData(BitmapSource.Create(width, height, 96, 96, format, null, pixels, stride));

            if(mTakeFlsChannelA) {
               // Without a reconstruction there is no autofocus distance, so channel A is placed
               // with a holographic focus of 0.
               FlschannelA = await CreateFluorescenceChannelACapture().CaptureAsync(cancel);
            }

            if(mTakeFlsChannelB) {
               FlschannelB = await CreateFluorescenceChannelBCapture().CaptureAsync(cancel);
            }

         } else {


            Image = await CreateCameraCapture().CaptureAsync(cancel);

            HolographicReconstructor reconstructor = mImaging.GetReconstructor();
            // Reconstruction runs on the thread pool; its autofocus distance is used below even
            // when AutoFocusEnabled is off.
            HolographicFrameResult result = await Task.Run(() => { return reconstructor.Calculate(Image, ReconstructRequest); });

            // update the holographic focus baseline here
            // do it after the focus has taken place, so that any changes in the baseline would be bonafide
            if(AutoFocusEnabled && HasFocusDrift(result.AFFocalDistanceUm)) {
               await RunFluorescenceAutoFocusAsync(cancel);
               // The baseline moves to the new distance so the next capture measures drift from
               // here; this also happens when the autofocus failed and only logged.
               HolographicFocusBaseline = result.AFFocalDistanceUm;
            }

            if(mTakeFlsChannelA) {
               // The holographic autofocus distance is passed in so the software focus offset can
               // follow it.
               FlschannelA = await CreateFluorescenceChannelACapture(result.AFFocalDistanceUm).CaptureAsync(cancel);
            }

            if(mTakeFlsChannelB) {
               FlschannelB = await CreateFluorescenceChannelBCapture().CaptureAsync(cancel);
            }

         }

         CapturedAt = DateTime.Now;
      }

      /// <summary>
      /// Only a difference strictly greater than the limit counts, so a difference of exactly 40 is
      /// not drift; both outcomes are logged.
      /// </summary>
      private bool HasFocusDrift(double focalDistanceUm) {
         bool driftDetected = Math.Abs(focalDistanceUm - HolographicFocusBaseline) > mHolographicFocusDriftLimit;

         if(driftDetected) {
            Console.WriteLine("FluorescenceAndPhaseImageCapture: Holographic drift detected from (" + HolographicFocusBaseline.ToString() + "->" + focalDistanceUm.ToString() + ")");
         } else {
            Console.WriteLine("FluorescenceAndPhaseImageCapture: No Holographic drift detected (" + HolographicFocusBaseline.ToString() + "->" + focalDistanceUm.ToString() + ")");
         }

         return driftDetected;
      }

      protected override TimeSpan EstimateCaptureTimeInternal(StagePosition initial) {
         // Time per fluorescence channel is the exposure plus a fixed allowance: a 100 ms exposure
         // gives 4500 ms with autofocus and 2000 ms without. The int cast drops any fractional
         // exposure.
         int milliseconds = (int)mFlsModule.Camera.ExposureTimeMs + (AutoFocusEnabled ? 4400 : 1900);    // AF == 4400, no AF == 1900

         // Each enabled channel adds the same per-channel time, so two channels with autofocus add
         // twice that to the holographic estimate.
         return CreateCameraCapture().EstimateCaptureTime(initial)
                                 + (mTakeFlsChannelA ? TimeSpan.FromMilliseconds(milliseconds) : TimeSpan.Zero)
                                 + (mTakeFlsChannelB ? TimeSpan.FromMilliseconds(milliseconds) : TimeSpan.Zero);

      }

      protected override StagePosition EstimateStageEndPositionInternal() {
         return CapturePosition; // fls end position will be same as holographic, a swfocus happen from above
      }

      /// <summary>
      /// Places channel A at CapturePosition plus FlsStageDiff in X and Y. Z is FlsFocusPosition
      /// when fixed; otherwise it is CapturePosition.Z + DefaultFlsOffset, minus the software
      /// offset when UseSwFlsFocus is set. Example: Z 10.0, DefaultFlsOffset -0.5 and offset 0.02
      /// give 9.48, or 9.5 without software focus.
      /// </summary>
      private ICameraCapture CreateFluorescenceChannelACapture(double holoAutoFocusUm=0)
      {
            // Passing mFlsModule makes the capture switch LED 1 on only for the exposure.
            FluorescenceCameraCapture cap = new FluorescenceCameraCapture(mFlsImaging.Camera, mStage, mStageRoute, mFlsModule);

            // the capture channel must be calculated at the point of capture, it's where we do the calculation for the capture position
            if (mFlsImaging.Camera != null)
            {
                M4Settings.FluorescenceSettings flsSettings = mFlsImaging.Camera.Settings;
                double flsX = CapturePosition.X + mFlsImaging.FlsStageDiff.X;
                double flsY = CapturePosition.Y + mFlsImaging.FlsStageDiff.Y;

                // Both focus values are divided by 1000 before going into the channel's
                // calculation.
                double flsSwOffset = FluorescenceImagingChannel.GetOffsetFromSoftwareFocus(holoAutoFocusUm / 1000, flsSettings.ZAxisSWFocusUm / 1000);

                double flsZ;

                if (HasFixedFlsFocusPosition)
                {   // use the existing position position
                    flsZ = FlsFocusPosition;
                }
                else
                {   // calculate the z offset
                    flsZ = (UseSwFlsFocus) ? CapturePosition.Z + DefaultFlsOffset - flsSwOffset : CapturePosition.Z + DefaultFlsOffset;
                }


                cap.CapturePosition = new StagePosition(flsX, flsY, flsZ);

                if (LogDebug)
                {
                    LogCaptureData(flsSwOffset, holoAutoFocusUm);
                }
            }
            else
            {
                // Without a camera there are no settings to read, so the holographic position is
                // used unchanged.
                cap.CapturePosition = CapturePosition;
            }


            cap.Options.SettleTime = FlsSettleTime;
            cap.Options.WaitForExposure = true;
            
            return cap;

        }

        /// <summary>
        /// Prints the holographic and channel A positions. The Fls Z lines add the settings'
        /// ZAxisOffsetMm and show DefaultFlsOffset next to it.
        /// </summary>
        private void LogCaptureData(double flsSwOffset, double holoAutoFocusUm)
        {
            // useful for gleening what's going on in the logic...debugging
            M4Settings.FluorescenceSettings flsSettings = mFlsImaging.Camera.Settings;

            // log it out - to see what's going on internally
            Console.WriteLine("Take setup position: Holo X: " + string.Format("{0:00.00000}", CapturePosition.X));
            Console.WriteLine("                     Holo Y: " + string.Format("{0:00.00000}", CapturePosition.Y));
            Console.WriteLine("                     Holo Z: " + string.Format("{0:00.00000}", CapturePosition.Z));
            Console.WriteLine("                     Holo sw focus: " + string.Format("{0:00.00000}", holoAutoFocusUm));

            double flsStageDiffX = mFlsImaging.FlsStageDiff.X;
            double flsStageDiffY = mFlsImaging.FlsStageDiff.Y;
            Console.WriteLine("                     Fls X: " + string.Format("{0:00.00000}", CapturePosition.X + flsStageDiffX));
            Console.WriteLine("                     Fls Y: " + string.Format("{0:00.00000}", CapturePosition.Y + flsStageDiffY));

            if(UseSwFlsFocus && !HasFixedFlsFocusPosition)
            {

                Console.WriteLine("                     Fls Z: " + string.Format("{0:00.00000}", CapturePosition.Z + flsSettings.ZAxisOffsetMm - flsSwOffset));
                Console.WriteLine("                     Fls Z offset: " + string.Format("{0:00.00000}", DefaultFlsOffset) + " (" + string.Format("{0:0.00000}", flsSettings.ZAxisOffsetMm) + " - " + string.Format("{0:0.00000}", flsSwOffset) + ")");
            }
            else
            {
                Console.WriteLine("                     Fls Z: " + string.Format("{0:00.00000}", CapturePosition.Z + flsSettings.ZAxisOffsetMm));
                Console.WriteLine("                     Fls Z offset: " + string.Format("{0:00.00000}", DefaultFlsOffset) + " (" + string.Format("{0:0.00000}", flsSettings.ZAxisOffsetMm) + ")");
            }
        }

        /// <summary>
        /// Channel B is taken at the holographic position with no fluorescence module, so
        /// FluorescenceCameraCapture does not switch LED 1 for it.
        /// </summary>
        private ICameraCapture CreateFluorescenceChannelBCapture() {
         IM4FlsModule flsModule = null;
         return new FluorescenceCameraCapture(mFlsImaging.Camera, mStage, mStageRoute, flsModule) { 
                  CapturePosition = CapturePosition, // should be the same a the holo position, whatever logic I did to create it will be here
                  Options = {SettleTime = FlsSettleTime, WaitForExposure = true }
               };
      }

      /// <summary>
      /// Starts from CapturePosition, with Z taken from FlsFocusPosition when fixed or from
      /// CapturePosition.Z + DefaultFlsOffset otherwise. A successful result becomes the fixed
      /// FlsFocusPosition and sets HasRunAutofocus. Any exception, including cancellation, is only
      /// logged and leaves both unchanged.
      /// </summary>
      private async Task RunFluorescenceAutoFocusAsync(CancellationToken cancel) {
         FluorescenceAutoFocus focus = new FluorescenceAutoFocus(mFlsModule, mStage, mStageRoute);

         StagePosition flsPosition = CapturePosition;

         if (HasFixedFlsFocusPosition)
         {
            flsPosition.Z = FlsFocusPosition;
         }
         else
         {
            flsPosition.Z = CapturePosition.Z + DefaultFlsOffset;
         }


         try {
            double z = (await focus.AutoFocus(flsPosition, cancel));
            FlsFocusPosition = z;
            HasRunAutofocus = true;

            // let us know if anything has changed
            if (flsPosition.Z != FlsFocusPosition)
            {
                Console.WriteLine("FluorescenceAndPhaseImageCapture: Fluorescence autofocus has changed fls z position (" + flsPosition.Z.ToString() + "->" + FlsFocusPosition.ToString() + ")");
            }
            else
            {
                Console.WriteLine("FluorescenceAndPhaseImageCapture: Fluorescence autofocus did not change fls z (" + flsPosition.Z.ToString() + ")");
            }

        }
        catch (Exception e) {
            Console.WriteLine("FluorescenceAndPhaseImageCapture: Failure during AutoFocus. " + e.Message);
         }
      }
   }

}
