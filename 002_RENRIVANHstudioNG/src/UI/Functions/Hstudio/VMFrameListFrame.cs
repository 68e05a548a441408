/*
 * Frame view model for the frame list that fills its display strings and thumbnail from its
 * ModelFrame. Populate does this work once, unless it is forced. The list control queues it in the
 * background, and model notifications about segmentation, reconstruction or coloring force a
 * refresh. The unsaved-changes flag drives a red or green progress bar color and brush, and those
 * derived properties are notified together with it. Dispose detaches the model handler.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;


namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Represents a frame embedded in a list of frames. This is reduced to properties needed for the frame list.
    /// </summary>
    public class VMFrameListFrame : VMFrame, IDisposable
    {
        /// <summary>
        /// Set at the end of Populate; both Populate and the list control check it so that work is
        /// not repeated.
        /// </summary>
        public bool Populated { get; private set; }

        private string mChannelsDescritionString;
        public string ChannelsDescription
        {
            get { return mChannelsDescritionString; }
            set
            {
                mChannelsDescritionString = value;
                NotifyPropertyChanged("ChannelsDescription");
            }
        }

        private BitmapSource mThumb;
        public BitmapSource Thumb
        {
            get { return mThumb; }
            set
            {
                mThumb = value;
                NotifyPropertyChanged("Thumb");
            }
        }

        private bool mHasSegmentation;
        public bool HasSegmentation
        {
            get { return mHasSegmentation; }
            set
            {
                mHasSegmentation = value;
                NotifyPropertyChanged("HasSegmentation");
            }
        }

        private string mCellCountString;
        public string CellCountString
        {
            get { return mCellCountString; }
            set
            {
                mCellCountString = value;
                NotifyPropertyChanged("CellCountString");
            }
        }

        private string mConfluencyString;
        public string ConfluencyString
        {
            get { return mConfluencyString; }
            set
            {
                mConfluencyString = value;
                NotifyPropertyChanged("ConfluencyString");
            }
        }

        private bool mHasUnsavedChanges;
        public bool HasUnsavedChanges
        {
            get { return mHasUnsavedChanges; }
            set
            {
                // Notifications, including those for the two derived progress-bar properties, fire
                // only on a real change.
                if (mHasUnsavedChanges != value)
                {
                    mHasUnsavedChanges = value;
                    NotifyPropertyChanged("HasUnsavedChanges");
                    NotifyPropertyChanged("ProgressBarColor");
                    NotifyPropertyChanged("ProgressBarBrush");
                }
            }
        }

        public Color ProgressBarColor
        {
            get { return mHasUnsavedChanges ? Colors.Red : Colors.Green; }
        }

        public Brush ProgressBarBrush
        {
            // A new brush is built on every read, following the current color.
            get { return new SolidColorBrush(ProgressBarColor); }
        }

        private bool mIsCut;
        /// <summary>
        /// Determines if the item is cut for drag and drop operation
        /// </summary>
        public bool IsCut
        {
            get { return mIsCut; }
            set { SetProperty(ref mIsCut, value); }
        }

        public VMFrameListFrame(ModelFrame model, VMGroup group) : base(model, group)
        {
            // The model subscription lasts until Dispose removes it.
            Model.FrameChanged += mModel_FrameChanged;
        }

        /// <summary>
        /// Runs the base cleanup first, then unsubscribes from the model.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            Model.FrameChanged -= mModel_FrameChanged;
        }

        public async void Populate(bool force = false)
        {
            // Skipped when already populated, unless force is true.
            if (Populated == false || force) //False means it has not been populated yet, true if forced update
            {
                string strChannels = "";
                foreach (FrameChannel channel in Model.Channels)
                {
                    // Two channels named A at x10 and B at x20 give "A (x10), B (x20)".
                    strChannels += (strChannels.Length > 0 ? ", " : "") + channel.Name + " (x" + channel.LensMagnification.ToString() + ")";
                }
                ChannelsDescription = (strChannels.Length > 0 ? strChannels : "No images");

                if (Model.HasChannels)
                {
                    Thumb = Model.FirstChannel.GetThumbAsBitmap();
                }

                // The fallback image is used when there are no channels or the thumbnail came back
                // null. On a forced refresh without channels, the earlier thumbnail stays, because
                // it is already non-null.
                if (Thumb == null) { Thumb = NoThumbImage; }

                HasSegmentation = Model.HasSegmentation;
                CellCountString = Model.SegmentationResultNbrOfCells.ToString();
                // The "#0" format rounds to a whole number, so 73.6 becomes "74%" and 0.4 becomes
                // "0%".
                ConfluencyString = Model.SegmentationResultConfluency.ToString("#0") + "%";

                Populated = true;
            }
        }

        /// <summary>
        /// Updates only the two result strings; HasSegmentation and Populated are left as they are.
        /// </summary>
        public void SetSegmentationResult(int nbrOfCells, double confluency)
        {
            CellCountString = nbrOfCells.ToString();
            ConfluencyString = confluency.ToString("#0") + "%";
        }

        private void mModel_FrameChanged(ModelFrame frame, ModelFrame.FrameChange change, object arg)
        {
            // Segmentation, reconstruction and coloring changes each force a full repopulate;
            // other change kinds are ignored.
            if (change == ModelFrame.FrameChange.Segmentation)
            {
                Populate(true);
            }

            if (change == ModelFrame.FrameChange.Reconstruction||
                change== ModelFrame.FrameChange.Coloring)
            {
                Populate(true);
            }
        }
    }
}
