/*
 * Holds the user-facing imaging options for the holographic feed and turns them into a frame
 * request through ToFrameRequest. Static ImageSelection presets pair a channel with a channel
 * option, while the owner supplies the list of choices and the focal distance limits. Setters that
 * affect the request raise SettingsChanged, and BeginAdjustment with EndAdjustment collapses a
 * burst of such changes into one event. The refractive indices are not part of the request and
 * raise only property notifications.
 */
namespace RENRIVAN.Capture.Feed
{
    using System;
    using System.Collections.Generic;
    using RENRIVAN.Common;
    using RENRIVAN.Reconstruction;

    public class ImageFeedSettings : NotifyPropertyBase
    {
        public class ImageSelection : NotifyPropertyBase
        {
            public Channels Channel;
            public ChannelOptions ChannelOption;
            public bool UseLogScale;

            public string Name { get; set; }

            public string Description { get; set; }
        }

        /// <summary>
        /// The presets are shared instances, and VMImageFeed compares the selected channel against
        /// them by reference, so these same objects have to be offered as choices rather than
        /// copies.
        /// </summary>
        public static readonly ImageSelection HolographicPhase = new ImageSelection
        {
            Channel = Channels.Holographic,
            ChannelOption = ChannelOptions.Phase,
            Name = "Holographic Phase",
            Description = "The holographic phase image",
        };

        public static readonly ImageSelection HolographicAmplitude = new ImageSelection
        {
            Channel = Channels.Holographic,
            ChannelOption = ChannelOptions.Amplitude,
            Name = "Holographic Amplitude",
            Description = "The holographic amplitude image",
        };

        public static readonly ImageSelection Camera = new ImageSelection
        {
            Channel = Channels.Camera,
            ChannelOption = ChannelOptions.IntegratedImage,
            Name = "Camera",
            Description = "The raw camera image",
        };

        public static readonly ImageSelection FFT2Phase = new ImageSelection
        {
            Channel = Channels.Axial,
            ChannelOption = ChannelOptions.Phase,
            Name = "FFT - Phase",
            Description = "FFT",
        };

        public static readonly ImageSelection FFT2Amplitude = new ImageSelection
        {
            Channel = Channels.Axial,
            ChannelOption = ChannelOptions.Amplitude,
            Name = "FFT - Amplitude",
            Description = "FFT",
        };

        /// <summary>
        /// Same channel, option and Name as FFT2Amplitude; only UseLogScale differs.
        /// </summary>
        public static readonly ImageSelection FFT2AmplitudeLog = new ImageSelection
        {
            Channel = Channels.Axial,
            ChannelOption = ChannelOptions.Amplitude,
            UseLogScale = true,
            Name = "FFT - Amplitude",
            Description = "FFT",
        };

        public static readonly ImageSelection UncutPhase = new ImageSelection
        {
            Channel = Channels.HolographicUncut,
            ChannelOption = ChannelOptions.Phase,
            Name = "Uncut - Phase",
            Description = "Uncut"
        };

        public static readonly ImageSelection UncutAmplitude = new ImageSelection
        {
            Channel = Channels.HolographicUncut,
            ChannelOption = ChannelOptions.Amplitude,
            Name = "Uncut - Amplitude",
            Description = "Uncut"
        };

        public event Action SettingsChanged;

        /// <summary>
        /// While set, FireSettingsChanged records the change in mHasWitholdSettingsChange instead
        /// of raising the event.
        /// </summary>
        private bool mAdjustInProgress;

        private bool mHasWitholdSettingsChange;

        /// <summary>
        /// Defaults used for the Z scale in VMImageFeed until other values are set.
        /// </summary>
        private double mRefIndexMedium = 1.34;

        private double mRefIndexObject = 1.38;

        public ImageFeedSettings()
        {
        }

        public List<ImageSelection> ImageChannels { get; private set; }

        public ImageSelection SelectedImageChannel
        {
            get => mSelectedImageChannel;
            // Notifies and fires SettingsChanged on every assignment, even when the same selection
            // is set again.
            set
            {
                mSelectedImageChannel = value;
                NotifyPropertyChanged(nameof(SelectedImageChannel));
                FireSettingsChanged();
            }
        }

        private ImageSelection mSelectedImageChannel;

        public bool UseAutoFocus
        {
            get => mUseAutoFocus;
            set
            {
                mUseAutoFocus = value;
                NotifyPropertyChanged(nameof(UseAutoFocus));
                FireSettingsChanged();
            }
        }

        private bool mUseAutoFocus;

        public double FocalDistanceUm
        {
            get => mFocalDistanceUm;
            set
            {
                // Clamps into [low, high] before storing: with limits (-50, 50), 80 becomes 50 and
                // -70 becomes -50. Until SetFocalDistanceUmLimits is called both limits are 0, so
                // every value is stored as 0. If low exceeds high, the outer Max makes the result
                // the low limit. SettingsChanged fires only when SetProperty reports that the
                // clamped value changed.
                if (SetProperty(ref mFocalDistanceUm, Math.Max(Math.Min(value, FocalDistanceHighLimitUm), FocalDistanceLowLimitUm)))
                {
                    FireSettingsChanged();
                }
            }
        }

        private double mFocalDistanceUm;

        public double FocalDistanceHighLimitUm => mFocalDistanceHighLimitUm;

        private double mFocalDistanceHighLimitUm;

        public double FocalDistanceLowLimitUm => mFocalDistanceLowLimitUm;

        private double mFocalDistanceLowLimitUm;

        public bool UseBackgroundCompensation
        {
            get => mUseBackgroundCompensation;
            set
            {
                mUseBackgroundCompensation = value;
                NotifyPropertyChanged(nameof(UseBackgroundCompensation));
                FireSettingsChanged();
            }
        }

        private bool mUseBackgroundCompensation;

        public bool BackgroundCompensationAvailable => mBackgroundCompensationAvailable;

        private bool mBackgroundCompensationAvailable;

        /// <summary>
        /// Gets or sets the refractive index (RI) of the medium
        /// </summary>
        public double RefIndexMedium
        {
            get => mRefIndexMedium;
            // Changes here raise only PropertyChanged, not SettingsChanged, since ToFrameRequest
            // does not use the indices.
            set => SetProperty(ref mRefIndexMedium, value);
        }

        /// <summary>
        /// Gets or sets the estimated refractive index (RI) value of the object
        /// </summary>
        public double RefIndexObject
        {
            get => mRefIndexObject;
            set => SetProperty(ref mRefIndexObject, value);
        }

        public void SetAvailableImageChannels(IEnumerable<ImageSelection> channels)
        {
            // Copies the sequence into a new list, so later changes to the caller's collection do
            // not show up here.
            ImageChannels = new List<ImageSelection>(channels);
            NotifyPropertyChanged(nameof(ImageChannels));
        }

        /// <summary>
        /// Sets the limits for adjust focus imaging plane in um.
        /// That is, there is no need to move more distant from the current focus.
        /// </summary>
        /// <param name="limitsUm">tuple of (low, high)</param>
        public void SetFocalDistanceUmLimits(Tuple<double, double> limitsUm)
        {
            // The current FocalDistanceUm is not re-clamped against the new limits; clamping
            // applies on the next assignment.
            mFocalDistanceLowLimitUm = limitsUm.Item1;
            mFocalDistanceHighLimitUm = limitsUm.Item2;
            NotifyPropertyChanged(nameof(FocalDistanceLowLimitUm));
            NotifyPropertyChanged(nameof(FocalDistanceHighLimitUm));
        }

        public void SetBackgroundCompensationAvailable(bool available)
        {
            mBackgroundCompensationAvailable = available;
            NotifyPropertyChanged(nameof(BackgroundCompensationAvailable));
        }

        /// <summary>
        /// Updates focus result to focal distance property
        /// </summary>
        /// <param name="focalDistanceUm">focus distance in um</param>
        public void SetAutofocusDistanceResult(double focalDistanceUm)
        {
            // Goes through the clamping setter, so an out-of-range autofocus result is stored at
            // the nearest limit.
            FocalDistanceUm = focalDistanceUm;
        }

        public HolographicFrameRequest ToFrameRequest()
        {
            // SelectedImageChannel has to be set before this is called; a null selection throws
            // here.
            return new HolographicFrameRequest
            {
                Channel = SelectedImageChannel.Channel,
                ChannelOption = SelectedImageChannel.ChannelOption,
                UseLogScale = SelectedImageChannel.UseLogScale,
                UseAutoFocus = UseAutoFocus,
                FocalDistanceUm = FocalDistanceUm,
                UseBackgroundCompensation = UseBackgroundCompensation
            };
        }

        public void BeginAdjustment()
        { 
            // A single flag rather than a counter, so nested Begin and End pairs all end at the
            // first EndAdjustment.
            mAdjustInProgress = true;
        }

        public void EndAdjustment()
        { 
            mAdjustInProgress = false;

            // Raises at most one SettingsChanged for all changes made during the adjustment, and
            // none if no setter asked for one.
            if (mHasWitholdSettingsChange)
            {
                SettingsChanged?.Invoke();
                mHasWitholdSettingsChange = false;
            }
        }

        private void FireSettingsChanged()
        {
            if (!mAdjustInProgress)
            {
                SettingsChanged?.Invoke();
            }
            else
            {
                mHasWitholdSettingsChange = true;
            }
        }
    }
}
