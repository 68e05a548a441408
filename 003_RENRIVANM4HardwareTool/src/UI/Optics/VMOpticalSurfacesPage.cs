/*
 * View model for the optical surfaces page, which shows holographic amplitude frames and lets the
 * user jump to fixed focal distances. Activation or a new feed selects the holographic amplitude
 * channel and limits focal distance to 0–2600 µm. Each Goto command turns autofocus off and sets
 * one distance. Frame changes load the frame into ImageView with a black-to-white palette spanning
 * that frame's range while the page is selected, and clear it otherwise.
 */
using System;
using System.Windows.Input;

using RENRIVAN.Common;
using RENRIVAN.Capture.UI.ImageViewers;
using RENRIVAN.WPFElements;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.UIBase;
using RENRIVAN.Capture.Feed;
using System.ComponentModel;



namespace RENRIVAN.M4HardwareTool.UI.Optics
{
    public class VMOpticalSurfacesPage : VMInstrumentViewPage
    {
        private VMInstrumentManager mInstrumentManager;
        private IImageSource mImage;


        /// <summary>
        /// This event is raised when a new frame has been prepared in the image view.  
        /// </summary>
        public event Action<VMHolographicFrame> FrameReady;

         #region Commands

        /// <summary>
        /// Each getter builds a new always-enabled RelayCommand; all preset distances, from 130 to
        /// 1950 µm, lie inside the 0–2600 µm limit set in UpdateFeedSetup.
        /// </summary>
        public ICommand Goto130Command { get { return new RelayCommand(p => { SetFocalDistanceUm(130.0); }, p => true); } }
        public ICommand Goto175Command { get { return new RelayCommand(p => { SetFocalDistanceUm(175.0); }, p => true); } }
        public ICommand Goto195Command { get { return new RelayCommand(p => { SetFocalDistanceUm(195.0); }, p => true); } }
        public ICommand Goto230Command { get { return new RelayCommand(p => { SetFocalDistanceUm(230.0); }, p => true); } }
        public ICommand Goto300Command { get { return new RelayCommand(p => { SetFocalDistanceUm(300.0); }, p => true); } }
        public ICommand Goto418Command { get { return new RelayCommand(p => { SetFocalDistanceUm(418.0); }, p => true); } }
        public ICommand Goto490Command { get { return new RelayCommand(p => { SetFocalDistanceUm(490.0); }, p => true); } }
        public ICommand Goto1760Command { get { return new RelayCommand(p => { SetFocalDistanceUm(1760.0); }, p => true); } }
        public ICommand Goto1950Command { get { return new RelayCommand(p => { SetFocalDistanceUm(1950.0); }, p => true); } }


        #endregion
        /// <summary>
        /// Returns the view model properties
        /// </summary>
        public VMHolographicImageView ImageView { get; }

        /// <summary>
        /// Holds the manager passed to the constructor; this page subscribes and unsubscribes
        /// through this field.
        /// </summary>
        public VMInstrumentManager InstrumentManager
        {
            get { return mInstrumentManager; }
            set { SetProperty(ref mInstrumentManager, value); }
        }


        public IImageSource Image
        {
            get { return mImage; }
            set { SetProperty(ref mImage, value); }
        }

        /// <summary>
        /// Getter and setter go through the feed's settings and do nothing useful without a feed;
        /// the setter snapshots the current frame image before changing channel.
        /// </summary>
        public ImageFeedSettings.ImageSelection SelectedImageChannel
        {
            get { if (InstrumentManager.ImageFeed != null && InstrumentManager.ImageFeed.Settings != null) return InstrumentManager.ImageFeed.Settings.SelectedImageChannel; else return null; }
            set
            {
                if (InstrumentManager.ImageFeed != null && InstrumentManager.ImageFeed.Settings != null)
                {
                    if (InstrumentManager.ImageFeedFrame != null && InstrumentManager.ImageFeedFrame.Image != null)
                    {
                        Image = InstrumentManager.ImageFeedFrame.Image;
                    }
                    InstrumentManager.ImageFeed.Settings.SelectedImageChannel = value;
                }
            }
        }

        public VMOpticalSurfacesPage(IUIServices uiServices, VMInstrumentManager instrumentManager)
            : base(uiServices, instrumentManager)
        {
            mInstrumentManager = instrumentManager;

            mInstrumentManager.PropertyChanged += HandleInstrumentManagerPropertyChanged;
            ImageView = new VMHolographicImageView(uiServices);
            // Activation only configures the channel and focus limits; this page does not set
            // ImageFeedRunning.
            Page.Activated += () => UpdateFeedSetup();
        }

        /// <summary>
        /// Unsubscribes from the manager and also disposes the ImageView created in the
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            mInstrumentManager.PropertyChanged -= HandleInstrumentManagerPropertyChanged;
            ImageView.Dispose();
        }


        private async void HandleInstrumentManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            if (e.PropertyName == "ImageFeed" && mInstrumentManager.ImageFeed != null)
            {
                UpdateFeedSetup();
                NotifyPropertyChanged("SelectedImageChannel");
            }
                      

            if (e.PropertyName == "ImageFeedFrame")
            {
                // Uses Page.IsSelected, where the alignment page checks Page.IsActive.
                if (Page.IsSelected)
                {
                    var frame = mInstrumentManager.ImageFeedFrame;
                    if (frame != null)
                    {
                        ImageView.LoadHolographicFrame(frame);

                        // The palette range follows each frame's own MinValue and MaxValue, so
                        // contrast is rescaled per frame.
                        ImageView.Coloring = PaletteColoring.BlackToWhite(mInstrumentManager.ImageFeedFrame.MinValue, mInstrumentManager.ImageFeedFrame.MaxValue);
                    }
                    else
                    {
                        ImageView.Clear();
                    }
                }
                else
                {
                    // Frames that arrive while the page is not selected clear the view rather than
                    // keep a stale image.
                    ImageView.Clear();
                }
            }
         }

        private void UpdateFeedSetup()
        {
            if (InstrumentManager.ImageFeed == null || InstrumentManager.ImageFeed.Settings == null) return;

            InstrumentManager.ImageFeed.Settings.SelectedImageChannel = ImageFeedSettings.HolographicAmplitude;
            InstrumentManager.ImageFeed.Settings.SetFocalDistanceUmLimits(new Tuple<double, double>(0, 2600));
        }

        /// <summary>
        /// Does nothing without feed settings; otherwise it turns autofocus off before writing the
        /// new distance.
        /// </summary>
        private void SetFocalDistanceUm(double focalDistanceUm)
        {
            if (InstrumentManager.ImageFeed == null || InstrumentManager.ImageFeed.Settings == null) return;
            InstrumentManager.ImageFeed.Settings.UseAutoFocus = false;
            InstrumentManager.ImageFeed.Settings.FocalDistanceUm = focalDistanceUm;
        }

    }
}
