using System;
using RENRIVAN.Common;
using RENRIVAN.UIBase;

namespace RENRIVAN.Capture.UI.ImageViewers
{
    /// <summary>
    /// View model of an image view that shows holographic frames in a palette coloring.
    /// </summary>
    public class VMHolographicImageView : VMBase, IDisposable
    {
        private IUIServices mUIServices;
        private VMHolographicFrame mFrame;
        private PaletteColoring mColoring;

        public VMHolographicImageView(IUIServices uiServices)
        {
            mUIServices = uiServices;
        }

        /// <summary>
        /// The frame shown, or null when the view is empty.
        /// </summary>
        public VMHolographicFrame Frame
        {
            get { return mFrame; }
            private set
            {
                if (SetProperty(ref mFrame, value))
                    NotifyPropertyChanged(nameof(Image));
            }
        }

        public IImageSource Image
        {
            get { return mFrame?.Image; }
        }

        public PaletteColoring Coloring
        {
            get { return mColoring; }
            set { SetProperty(ref mColoring, value); }
        }

        public void LoadHolographicFrame(VMHolographicFrame frame)
        {
            Frame = frame;
        }

        public void Clear()
        {
            Frame = null;
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
