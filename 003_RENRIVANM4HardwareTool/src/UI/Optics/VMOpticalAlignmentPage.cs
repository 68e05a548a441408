/*
 * View model for the optical alignment page, which switches the instrument's image feed between a
 * reference beam mode and an object beam mode. The two mode flags are kept mutually exclusive, and
 * the constructor starts in reference mode. When the page is activated or a new feed appears,
 * UpdateFeedSetup picks the feed channel for the current mode and the feed is started. A
 * PropertyChanged subscription on the instrument manager copies each new frame image into Image
 * while the page is active. Dispose removes that subscription.
 */
using System;
using System.ComponentModel;

using RENRIVAN.Common;
using RENRIVAN.Capture.UI.ImageViewers;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.Feed;

namespace RENRIVAN.M4HardwareTool.UI.Optics
{
    public class VMOpticalAlignmentPage : VMInstrumentViewPage
    {

        #region Private variables

        /// <summary>
        /// Image source shown by the alignment views; it is only replaced when a frame has a
        /// non-null image, so it keeps the last image otherwise.
        /// </summary>
        private IImageSource mImage;
        /// <summary>
        /// Defines whether reference beam alignment mode is selected.
        /// </summary>
        private bool mIsReferenceBeamAlignmentSelected;
        /// <summary>
        /// Defines whether object beam alignment mode is selected.
        /// </summary>
        private bool mIsObjectAlignmentSelected;

        #endregion

        #region public events

        /// <summary>
        /// This event is raised when a new frame has been prepared in the image view.  
        /// </summary>
        public event Action<VMHolographicFrame> FrameReady;

        #endregion 


        #region public properties


        /// <summary>
        /// Returns the view model properties
        /// </summary>
        public VMHolographicImageView ImageView { get; }


        public IImageSource Image
        {
            get { return mImage; }
            set { SetProperty(ref mImage, value); }
        }


        /// <summary>
        /// Gets or sets the property whether reference beam alignment mode is selected.
        /// </summary>
        public bool IsReferenceBeamAlignmentSelected
        {
            get { return mIsReferenceBeamAlignmentSelected; }
            set
            {
                // SetProperty returns true only on an actual change, and only then is the other
                // flag cleared through its field rather than its property.
                if (SetProperty(ref mIsReferenceBeamAlignmentSelected, value))
                {
                    // Deactivate object alignment selection
                    mIsObjectAlignmentSelected = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the property whether object beam alignment mode is selected.
        /// </summary>
        public bool IsObjectBeamAlignmentSelected
        {
            get { return mIsObjectAlignmentSelected; }
            set
            {
                // Same rule as the reference flag: turning this mode on or off clears the
                // reference mode field.
                if (SetProperty(ref mIsObjectAlignmentSelected, value))
                {
                    // Deactivate ref align
                    mIsReferenceBeamAlignmentSelected = false;
                }
            }
        }


        /// <summary>
        /// Reads and writes through the live feed settings; with no feed or no settings the getter
        /// returns null and the setter does nothing.
        /// </summary>
        public ImageFeedSettings.ImageSelection SelectedImageChannel
        {
            get { if (InstrumentManager.ImageFeed != null && InstrumentManager.ImageFeed.Settings != null) return InstrumentManager.ImageFeed.Settings.SelectedImageChannel; else return null; }
            set
            {
                if (InstrumentManager.ImageFeed != null && InstrumentManager.ImageFeed.Settings != null)
                {

                    // The current frame's image is copied into Image before the channel switch is
                    // applied.
                    if (InstrumentManager.ImageFeedFrame != null && InstrumentManager.ImageFeedFrame.Image != null)
                    {
                        Image = InstrumentManager.ImageFeedFrame.Image;
                    }
                    InstrumentManager.ImageFeed.Settings.SelectedImageChannel = value;
                }

            }
        }

        #endregion

        public VMOpticalAlignmentPage(RENRIVAN.UIBase.IUIServices uiServices, VMInstrumentManager instrumentManager)
            :base(uiServices, instrumentManager)
        {
            // Bind to feed state values
            InstrumentManager.PropertyChanged += HandleInstrumentManagerPropertyChanged;
            ImageView = new VMHolographicImageView(uiServices);
            // Set through the property so reference mode is the starting state that
            // UpdateFeedSetup acts on at first activation.
            IsReferenceBeamAlignmentSelected = true;
            // Each activation reapplies the feed setup for the current mode and starts the feed if
            // one exists.
            Page.Activated += () =>
            {
                {
                    UpdateFeedSetup();
                    if (InstrumentManager.ImageFeed != null)
                       InstrumentManager.ImageFeedRunning = true;
                }
            };
            
        }

        public void Dispose()
        {
            InstrumentManager.PropertyChanged -= HandleInstrumentManagerPropertyChanged;
        }
/// <summary>
        /// Invoked when a registered property on the instrument manager changes
        /// </summary>
        private async void HandleInstrumentManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A newly assigned feed is configured and started, then SelectedImageChannel is
            // announced because its value comes from the new feed.
            if (e.PropertyName == "ImageFeed" && InstrumentManager.ImageFeed != null)
            {
                UpdateFeedSetup();
                InstrumentManager.ImageFeedRunning = true;
                NotifyPropertyChanged("SelectedImageChannel");
            }


            // Frames are ignored while the page is inactive, so Image keeps the last frame seen
            // while active.
            if (e.PropertyName == "ImageFeedFrame" && Page.IsActive)
            {
                {
                    if (InstrumentManager.ImageFeedFrame != null)
                    {
                        Image = InstrumentManager.ImageFeedFrame.Image;
                    }

                }

            }
        }


        private void UpdateFeedSetup()
        {
            
            if (InstrumentManager.ImageFeed == null)
                return;
            // Object mode is checked first, so if both flags were true the object setup would win.
            if (IsObjectBeamAlignmentSelected)
            {
                InstrumentManager.ImageFeed.Settings.SelectedImageChannel = ImageFeedSettings.FFT2AmplitudeLog;
                // The reconstruct settings are read, given a cut centre of 0.25 on both axes, and
                // assigned back to the feed.
                var settings = InstrumentManager.ImageFeed.ReconstructSettings;
                settings.Calibration.ImageCutCenterX = 0.25f;
                settings.Calibration.ImageCutCenterY = 0.25f;
                InstrumentManager.ImageFeed.ReconstructSettings = settings;
                
            }
            else if (IsReferenceBeamAlignmentSelected)
            {
                if (InstrumentManager.ImageFeed != null)
                {
                    // Reference mode shows the camera channel and leaves the reconstruct settings
                    // as they are.
                    InstrumentManager.ImageFeed.Settings.SelectedImageChannel = ImageFeedSettings.Camera;


                }
            }

        }

        /// <summary>
        /// Predefined channel selections: the holographic amplitude uses a log scale, while the
        /// camera amplitude below is shown linearly.
        /// </summary>
        public static readonly ImageFeedSettings.ImageSelection HolographicAmplitude = new ImageFeedSettings.ImageSelection()
        {
            Channel = Channels.Holography,
            ChannelOption = ChannelOptions.Amplitude,
            UseLogScale = true,
            Name = "Holographic Amplitude",
            Description = "The holographic amplitude image"
        };

        public static readonly ImageFeedSettings.ImageSelection CameraAmplitude = new ImageFeedSettings.ImageSelection()
        {
            Channel = Channels.Camera,
            ChannelOption = ChannelOptions.Amplitude,
            UseLogScale = false,
            Name = "Camera amplitude",
            Description = "The raw camera amplitude image"
        };
    }
}
