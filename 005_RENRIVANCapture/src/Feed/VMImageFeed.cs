/*
 * View model that owns a HolographicFeed for one instrument, keeps the feed's request in step with
 * ImageFeedSettings, and turns matching reconstructed frames into VMHolographicFrame objects
 * raised through FrameReady. Construction order matters: settings are built first and the feed
 * second, after which the settings handler pushes every later change into the feed. Frames from
 * the continuous feed arrive on the dispatcher thread, while single captures come through
 * RunSingleCaptureAsync, and both end in HandleFeedFrame. Frames are ignored while the stage
 * reports movement or when their request no longer matches the current settings.
 */
namespace RENRIVAN.Capture.Feed
{
    using System;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using RENRIVAN.Capture.Instrument;
    using RENRIVAN.Capture.UI.ImageViewers;
    using RENRIVAN.Common;
    using RENRIVAN.HAL;
    using RENRIVAN.Reconstruction;
    using RENRIVAN.UIBase;

    public class VMImageFeed : VMBase, IDisposable
    {
        protected IHoloMonitorM4 mInstrument;

        protected HolographicFeed mFeed;

        private IDisposable mFeedSubscription;

        private DateTime mLastFrameTime;

        private bool mFeedStarted;

        private HolographicFeed.HolographicFrame mLastFeedFrame;

        private IStage mStage;

        private bool mStageMoving;

        private bool mLastFrameQualityBad;

        public event Action<VMHolographicFrame> FrameReady;

        public VMImageFeed(IHoloMonitorM4 instrument, bool isDeveloperMode = false)
        {
            mInstrument = instrument;
            IsDeveloperMode = isDeveloperMode;

            // Has to exist before SetupImageSettings runs, which subscribes to it and fills its
            // choices.
            Settings = new ImageFeedSettings();

            SetupImageSettings();
            SetupFeed();

            mStage = instrument.HardwareM4.Stage;
            if (mStage != null)
            {
                mStage.PropertyChanged += HandleStagePropertyChanged;
            }

            // Replaces the camera set in SetupFeed, so the final value is the hardware camera, or
            // null when HardwareM4 is null.
            Camera = instrument.HardwareM4?.Camera;
        }

        public ImageFeedSettings Settings { get; }

        public bool LastFrameQualityWarning
        {
            get => mLastFrameQualityBad;
            set => SetProperty(ref mLastFrameQualityBad, value);
        }

        public bool UseImageAveraging
        {
            get => mFeed.ImageAveraging;
            set
            {
                mFeed.ImageAveraging = value;
                NotifyPropertyChanged(nameof(UseImageAveraging));
            }
        }

        public ICamera Camera { get; private set; }

        public bool SingleCaptureFinished { get; private set; }

        public bool IsFeedStarted => mFeedStarted;

        public HolographicReconstructSettings ReconstructSettings
        {
            get => mFeed.ReconstructSettings;
            set => mFeed.ReconstructSettings = value;
        }

        public bool IsDeveloperMode { get; set; }

        public void Dispose()
        {
            // The subscription is disposed before the feed so no further frames reach
            // HandleFeedFrame; the feed's Dispose cancels its loop without waiting for it.
            mFeedSubscription.Dispose();
            mFeed.Dispose();
            if (mStage != null)
            {
                mStage.PropertyChanged -= HandleStagePropertyChanged;
            }
        }

        public async Task StartStopFeedAsync(bool start)
        {
            // Requests for the state already in effect do nothing, so repeated start or stop calls
            // are harmless.
            if (start && !mFeedStarted)
            {
                await mFeed.StartAsync();
                mFeedStarted = true;
            }
            else if (!start && mFeedStarted)
            {
                await mFeed.StopAsync();
                mFeedStarted = false;
            }
        }

        public async Task RunSingleCaptureAsync()
        {
            // Rejects overlapping single captures; failures inside the try are logged and
            // swallowed, and IsBusy is cleared whether the capture succeeds or fails.
            if (IsBusy)
            {
                throw new InvalidOperationException("Busy");
            }

            try
            {
                IsBusy = true;

                HolographicFeed.HolographicFrame frame = await mFeed.CaptureSingleAsync();
                // A null frame, returned when the stage never settled, is dropped by
                // HandleFeedFrame.
                HandleFeedFrame(frame);
            }
            catch (Exception ex)
            { 
                Console.WriteLine(ex.Message);
            }
            finally
            { 
                IsBusy = false;
            }
        }

        protected virtual void SetupImageSettings()
        {
            Settings.SettingsChanged += delegate
            {
                // mFeed is still null during the constructor's SetupImageSettings call, so the
                // defaults set below reach the feed only through SetupFeed.
                if (mFeed != null)
                {
                    HolographicFrameRequest request = Settings.ToFrameRequest();
                    // Every request sent to the feed asks to keep the source hologram, which
                    // ToFrameRequest itself does not set.
                    request.KeepSourceHologram = true;
                    mFeed.Settings = request;
                }
            };
            Settings.SetAvailableImageChannels(new[]
            {
                ImageFeedSettings.HolographicPhase,
                ImageFeedSettings.HolographicAmplitude,
                ImageFeedSettings.Camera,
                ImageFeedSettings.FFT2Phase,
                ImageFeedSettings.FFT2Amplitude,
                ImageFeedSettings.UncutPhase,
                ImageFeedSettings.UncutAmplitude,
            }
            );
            Settings.SelectedImageChannel = Settings.ImageChannels.First();
            Settings.UseAutoFocus = true;
            Settings.UseBackgroundCompensation = true;
            // Focal distance limits come from the reconstructor and depend on IsDeveloperMode,
            // which the constructor sets before this runs.
            Settings.SetFocalDistanceUmLimits(mInstrument.GetHolographicChannel().GetReconstructor().GetFocalDistanceUmLimits(IsDeveloperMode));
        }

        protected virtual async void PostHandleFrame(VMHolographicFrame frame, HolographicFeed.HolographicFrame f)
        {
        }

        private void HandleStagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "InPosition")
            {
                // Only records movement for HandleFeedFrame, which drops frames while it is true;
                // the feed pauses itself from the same event.
                mStageMoving = !mStage.InPosition;
            }
        }

        private void SetupFeed()
        {
            Camera = mInstrument.GetCamera();
            mFeed = new HolographicFeed(mInstrument)
            {
                ThrottleFeedMs = 200
            };
            HolographicFrameRequest request = Settings.ToFrameRequest();
            request.KeepSourceHologram = true;
            mFeed.Settings = request;

            // ObserveOnDispatcher moves delivery to the dispatcher thread; the filter drops frames
            // made with requests that no longer match the current settings, such as frames still
            // in flight after a channel change.
            mFeedSubscription = mFeed.Frames.ObserveOnDispatcher().Where(f => f.Request.EquivalentTo(Settings.ToFrameRequest()))
                                                            .Subscribe(HandleFeedFrame);
        }

        private async void HandleFeedFrame(HolographicFeed.HolographicFrame f)
        {
            if (mStageMoving || f == null) return;

            DateTime now = DateTime.Now;
            // frameTime is capture-to-display latency; displayTime is the gap since the previous
            // shown frame, which is very large on the first frame because mLastFrameTime starts at
            // DateTime.MinValue.
            TimeSpan frameTime = now - f.CapturedAt;
            TimeSpan displayTime = now - mLastFrameTime;

            Console.WriteLine("Feed frame from " + mInstrument.Hardware.SerialNumber + ": " + f.SequenceNo + " (" + f.Request.Channel + "), capture->receive: " + frameTime.TotalMilliseconds + " ms, show last->show now: " + displayTime.TotalMilliseconds + " ms");

            mLastFrameTime = DateTime.Now;
            // Checked again because single captures do not pass through the subscription filter.
            bool frameRequestMatched = f.Request.EquivalentTo(Settings.ToFrameRequest());
            if (frameRequestMatched)
            {
                var timestamp = DateTime.Now;

                var frame = new VMHolographicFrame();

                frame.Image = new ImageDataWrapImage(f.Result.ImageData);
                frame.Timestamp = timestamp;
                frame.Histogram = f.Result.Histogram;
                frame.MinValue = f.Result.ImageMinValue;
                frame.MaxValue = f.Result.ImageMaxValue;
                frame.XYscaleUmPerPixel = f.Result.XYscaleUmPerPixel;

                if (f.Request.Channel == Channels.Holographic)
                {
                    // Equal indices would divide by zero, so the Z scale is set to 0 instead.
                    if (Settings.RefIndexObject == Settings.RefIndexMedium)
                    {
                        frame.ZscaleUmPerPixelValue = 0.0;
                    }
                    else
                    {
                        // Wavelength divided by the index difference: with the defaults 1.38 and
                        // 1.34 the difference is 0.04, so a 0.5 um wavelength gives 12.5. Only
                        // Holographic channel frames get a Z scale.
                        frame.ZscaleUmPerPixelValue = mInstrument.GetHolographicChannel().LaserWavelengthUm / (Settings.RefIndexObject - Settings.RefIndexMedium);
                    }
                }

                // Subscribers receive the frame before FrameAFFocalDistanceUm is assigned below.
                FrameReady?.Invoke(frame);

                if (Settings.SelectedImageChannel == ImageFeedSettings.HolographicPhase ||
                    Settings.SelectedImageChannel == ImageFeedSettings.HolographicAmplitude)
                {
                    if (Settings.UseAutoFocus)
                    {
                        // Stores the autofocus result through the clamping setter; if that changes
                        // the value, SettingsChanged fires and the feed gets a new request.
                        Settings.SetAutofocusDistanceResult(f.Result.AFFocalDistanceUm);
                        frame.FrameAFFocalDistanceUm = f.Result.AFFocalDistanceUm;
                    }
                }

                PostHandleFrame(frame, f);
            }

            // Recorded even when the request did not match, but not for null frames or while the
            // stage is moving.
            mLastFeedFrame = f;
        }
    }
}
