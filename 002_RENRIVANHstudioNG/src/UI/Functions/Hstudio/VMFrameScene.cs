/*
 * View model for a scene built from image tiles. It holds the tile collection and the display
 * options of the 3D view, and it forwards palette, histogram and z-scale values from three chosen
 * tiles. Most toggles come in pairs with an Available flag: a toggle reads true only while its
 * Available flag, and for Rotate and ShinySurface also the parent feature, is true. Changing a
 * flag announces the properties that depend on it. The view handles events raised here, such as
 * ViewCenter and ViewGetImage, to recenter itself or render a snapshot. When the collection
 * changes, the chosen tiles are checked again while rendering is suppressed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using RENRIVAN.UIBase;
using RENRIVAN.Reconstruction;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.HstudioNG.UI.Framework;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using RENRIVAN.WPFElements;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMFrameScene : VMBase, RENRIVAN.UIBase.IViewController, RENRIVAN.UIBase.IViewGrabber
    {
        #region View-Events

        /// <summary>
        /// Raised by CenterViewCommand, with this controller passed to the handler.
        /// </summary>
        public event Action<IViewController> ViewCenter;
        public event Action<IViewController> ViewZoomIn;
        public event Action<IViewController> ViewZoomOut;
        /// <summary>
        /// The subscribed view renders the scene to a bitmap. With no subscriber, snapshots are
        /// skipped or return null.
        /// </summary>
        public event Func<IViewGrabber, BitmapSource> ViewGetImage;

        #endregion

        #region View-Properties

        // tiles

        ObservableCollection<VMFrameSceneImage> mImages = new ObservableCollection<VMFrameSceneImage>();
        /// <summary>
        /// Tile that backs ColorRangeMin, ColorRangeMax and PaletteItems. While it is null, reads
        /// give 0 or null and writes are dropped.
        /// </summary>
        VMFrameSceneImage mImageForColoring;
        /// <summary>
        /// Tile that backs Histogram, HistogramMin and HistogramMax.
        /// </summary>
        VMFrameSceneImage mImageForHistogram;
        /// <summary>
        /// Tile that backs ZscaleUmPerPixelValue.
        /// </summary>
        VMFrameSceneImage mImageForZscale;
        public ObservableCollection<VMFrameSceneImage> Images
        { get { return mImages; } }

        // render control

        private int mSuppressRenderCtr = 0;
        /// <summary>
        /// Backed by a counter. Setting true adds one, setting false subtracts one, and rendering
        /// counts as suppressed while the count is above zero, so true and false must come in
        /// pairs. For example, the collection handler sets true (1), UseHistogram sets true (2) and
        /// false (1), and the handler's false brings it back to 0.
        /// </summary>
        public bool SuppressRender
        {
            get { return mSuppressRenderCtr > 0; }
            set
            {
                // A notification is raised on every set, even when the suppressed state does not
                // flip, as in a change from 2 to 1.
                mSuppressRenderCtr += value ? 1 : -1;
                NotifyPropertyChanged("SuppressRender");
            }
        }

        // rotations, etc.

        RotationOffsetZoom mViewPerspective = new RotationOffsetZoom() { Xrotation = 40, Zoom = 0 };
        /// <summary>
        /// Starts with Xrotation 40 and Zoom 0.
        /// </summary>
        public RotationOffsetZoom ViewPerspective
        {
            get { return mViewPerspective; }
            set
            {
                mViewPerspective = value;
                NotifyPropertyChanged("ViewPerspective");
            }
        }

        // infos

        System.Windows.Media.Color mBackgroundColor = Colors.Black;
        public System.Windows.Media.Color BackgroundColor
        {
            get { return mBackgroundColor; }
            set
            {
                mBackgroundColor = value;
                NotifyPropertyChanged("BackgroundColor");
                // BackgroundColorBrush is computed from this colour, so it must be announced too.
                NotifyPropertyChanged("BackgroundColorBrush");
            }
        }
        /// <summary>
        /// A new brush is created on each read.
        /// </summary>
        public System.Windows.Media.Brush BackgroundColorBrush
        { get { return new System.Windows.Media.SolidColorBrush(mBackgroundColor); } }

        List<string> mInfoText;
        public List<string> InfoText
        {
            get { return mInfoText; }
            set
            {
                mInfoText = value;
                NotifyPropertyChanged("InfoText");
            }
        }

        // features

        bool mEnable3DAvailable;
        public bool Enable3DAvailable
        {
            get { return mEnable3DAvailable; }
            set
            {
                mEnable3DAvailable = value;
                NotifyPropertyChanged("Enable3DAvailable");
                NotifyPropertyChanged("Enable3D");
            }
        }

        bool mEnable3D;
        public bool Enable3D
        {
            // Reads false while Enable3DAvailable is false, whatever was chosen. The stored choice
            // comes back once the feature is available again.
            get { return mEnable3D && Enable3DAvailable; }
            set
            {
                mEnable3D = value;
                NotifyPropertyChanged("Enable3D");
                // Rotate depends on RotateAvailable, which depends on Enable3D, so both are
                // announced again.
                NotifyPropertyChanged("RotateAvailable");
                NotifyPropertyChanged("Rotate");
            }
        }

        bool mRotateAvailable;
        public bool RotateAvailable
        {
            // The chain means Rotate reads true only when mRotate, mRotateAvailable, mEnable3D and
            // mEnable3DAvailable are all true.
            get { return mRotateAvailable && Enable3D; }
            set
            {
                mRotateAvailable = value;
                NotifyPropertyChanged("RotateAvailable");
                NotifyPropertyChanged("Rotate");
            }
        }

        bool mRotate;
        public bool Rotate
        {
            get { return mRotate && RotateAvailable; }
            set
            {
                mRotate = value;
                NotifyPropertyChanged("Rotate");
            }
        }

        bool mShowRulerAvailable;
        /// <summary>
        /// The ruler, colour bar, info and measure pairs follow the same pattern, but each toggle
        /// is gated only by its own Available flag.
        /// </summary>
        public bool ShowRulerAvailable
        {
            get { return mShowRulerAvailable; }
            set
            {
                mShowRulerAvailable = value;
                NotifyPropertyChanged("ShowRulerAvailable");
                NotifyPropertyChanged("ShowRuler");
            }
        }

        bool mShowRuler;
        public bool ShowRuler
        {
            get { return mShowRuler && ShowRulerAvailable; }
            set
            {
                mShowRuler = value;
                NotifyPropertyChanged("ShowRuler");
            }
        }

        bool mShowColorBarAvailable;
        public bool ShowColorBarAvailable
        {
            get { return mShowColorBarAvailable; }
            set
            {
                mShowColorBarAvailable = value;
                NotifyPropertyChanged("ShowColorBarAvailable");
                NotifyPropertyChanged("ShowColorBar");
            }
        }

        bool mShowColorBar;
        public bool ShowColorBar
        {
            get { return mShowColorBar && ShowColorBarAvailable; }
            set
            {
                mShowColorBar = value;
                NotifyPropertyChanged("ShowColorBar");
            }
        }

        bool mShowInfoAvailable;
        public bool ShowInfoAvailable
        {
            get { return mShowInfoAvailable; }
            set
            {
                mShowInfoAvailable = value;
                NotifyPropertyChanged("ShowInfoAvailable");
                NotifyPropertyChanged("ShowInfo");
            }
        }

        bool mShowInfo;
        public bool ShowInfo
        {
            get { return mShowInfo && ShowInfoAvailable; }
            set
            {
                mShowInfo = value;
                NotifyPropertyChanged("ShowInfo");
            }
        }


        bool mLightningAvailable;
        public bool LightningAvailable
        {
            get { return mLightningAvailable; }
            set
            {
                mLightningAvailable = value;
                NotifyPropertyChanged("LightningAvailable");
                NotifyPropertyChanged("Lightning");
            }
        }


        bool mLightning;
        public bool Lightning
        {
            // ShinySurface reads true only when mShinySurface, mShinySurfaceAvailable, mLightning
            // and mLightningAvailable are all true.
            get { return mLightning && LightningAvailable; }
            set
            {
                mLightning = value;
                NotifyPropertyChanged("Lightning");
                NotifyPropertyChanged("ShinySurfaceAvailable");
                NotifyPropertyChanged("ShinySurface");
            }
        }

        bool mShinySurfaceAvailable;
        public bool ShinySurfaceAvailable
        {
            get { return mShinySurfaceAvailable && Lightning; }
            set
            {
                mShinySurfaceAvailable = value;
                NotifyPropertyChanged("ShinySurfaceAvailable");
                NotifyPropertyChanged("ShinySurface");
            }
        }

        bool mShinySurface;
        public bool ShinySurface
        {
            get { return mShinySurface && ShinySurfaceAvailable; }
            set
            {
                mShinySurface = value;
                NotifyPropertyChanged("ShinySurface");
            }
        }


        bool mMeasureModeAvailable;
        public bool MeasureModeAvailable
        {
            get { return mMeasureModeAvailable; }
            set
            {
                mMeasureModeAvailable = value;
                NotifyPropertyChanged("MeasureModeAvailable");
                NotifyPropertyChanged("MeasureMode");
            }
        }

        bool mMeasureMode;
        public bool MeasureMode
        {
            get { return mMeasureMode && MeasureModeAvailable; }
            set
            {
                mMeasureMode = value;
                NotifyPropertyChanged("MeasureMode");
            }
        }


        // palette

        public float ColorRangeMin
        {
            // Reads give 0 and writes are ignored while no coloring tile is selected.
            get { return mImageForColoring == null ? 0 : mImageForColoring.ColorRangeMin; }
            set { if (mImageForColoring != null) mImageForColoring.ColorRangeMin = value; }
        }

        public float ColorRangeMax
        {
            get { return mImageForColoring == null ? 0 : mImageForColoring.ColorRangeMax; }
            set { if (mImageForColoring != null) mImageForColoring.ColorRangeMax = value; }
        }

        public List<PaletteItem> PaletteItems
        {
            // Gives null while no coloring tile is selected.
            get { return mImageForColoring == null ? null : mImageForColoring.PaletteItems; }
            set { if (mImageForColoring != null) mImageForColoring.PaletteItems = value; }
        }


        public uint[] Histogram
        {
            // Gives null while no histogram tile is selected.
            get { return mImageForHistogram == null ? null : mImageForHistogram.Histogram; }
        }

        public float HistogramMin
        { get { return mImageForHistogram == null ? 0 : mImageForHistogram.HistogramMin; } }

        public float HistogramMax
        { get { return mImageForHistogram == null ? 0 : mImageForHistogram.HistogramMax; } }


        public double ZscaleUmPerPixelValue
        {
            // Gives 0 and ignores writes while no z-scale tile is selected.
            get { return mImageForZscale == null ? 0 : mImageForZscale.ZscaleUmPerPixelValue; }
            set { if (mImageForZscale != null) mImageForZscale.ZscaleUmPerPixelValue = value; }
        }

        #endregion

        #region View-Commands

        public ICommand ChangeBackgroundColorCommand
        {
            get
            {
                // Each read of the property builds a new command. The picker is not modal and
                // starts with the current colour. The background changes only if the picker closes
                // holding a colour.
                return new RelayCommand(p =>
                {
                    var winPalette = new RENRIVAN.HstudioNG.UI.Framework.ColorPicker(BackgroundColor);
                    winPalette.Closed += (s, e) =>
                    {
                        if (winPalette.Color.HasValue)
                            BackgroundColor = winPalette.Color.Value;
                    };
                    winPalette.Show();
                });
            }
        }

        public ICommand CenterViewCommand
        {
            get
            {
                // Can run only while the scene has at least one tile. Nothing happens if no view
                // is subscribed.
                return new RelayCommand(
                    p =>
                    {
                        if (this.ViewCenter != null)
                            this.ViewCenter(this);
                    },
                    p => this.mImages.Count > 0);
            }
        }

        public ICommand SaveViewAsImageCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        // If no view is subscribed, or the view returns null, no save dialog is
                        // shown.
                        BitmapSource image = null;
                        if (this.ViewGetImage != null)
                            image = this.ViewGetImage(this);
                        if (image != null)
                        {
                            var filename = ImageFileHandling.ShowSaveImageDialog("Snapshot");
                            // A null filename skips saving.
                            if (filename != null)
                                ImageFileHandling.SaveBitmapAsImage(filename, image);
                        }
                    },
                    p => this.mImages.Count > 0);
            }
        }

        #endregion

        #region Construktion

        /// <summary>
        /// The collection handler keeps the three chosen tiles valid. FirstOrDefault with reference
        /// equality gives back the same tile if it is still in the collection, or null if it was
        /// removed, and the matching Use method then clears the selection.
        /// </summary>
        public VMFrameScene()
        {
            // on changing images collection
            mImages.CollectionChanged += (s, e) =>
            {
                // first suppress rendering for updating
                SuppressRender = true;
                // update image references
                UseHistogram(mImages.FirstOrDefault(i => i == mImageForHistogram));
                UseColoring(mImages.FirstOrDefault(i => i == mImageForColoring));
                UseZscale(mImages.FirstOrDefault(i => i == mImageForZscale));
                // reenable rendering
                SuppressRender = false;
            };
        }

        /// <summary>
        /// Does nothing when the tile is already chosen. Otherwise it swaps the reference,
        /// announces the colour properties while rendering is suppressed, and then listens to the
        /// new tile so that its changes are passed on under this model's property names.
        /// </summary>
        public void UseColoring(VMFrameSceneImage image)
        {
            if (mImageForColoring != image)
            {
                // first suppress rendering for updating
                SuppressRender = true;
                mImageForColoring = image;
                NotifyPropertyChanged("ColorRangeMin");
                NotifyPropertyChanged("ColorRangeMax");
                NotifyPropertyChanged("PaletteItems");
                // reenable rendering
                SuppressRender = false;
                if (image != null)
                {
                    image.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "ColorRangeMin")
                            NotifyPropertyChanged("ColorRangeMin");
                        else if (e.PropertyName == "ColorRangeMax")
                            NotifyPropertyChanged("ColorRangeMax");
                        else if (e.PropertyName == "PaletteItems")
                            NotifyPropertyChanged("PaletteItems");
                    };
                }
            }
        }

        /// <summary>
        /// Same pattern as UseColoring, applied to the three histogram properties.
        /// </summary>
        public void UseHistogram(VMFrameSceneImage image)
        {
            if (mImageForHistogram != image)
            {
                // first suppress rendering for updating
                SuppressRender = true;
                mImageForHistogram = image;
                NotifyPropertyChanged("Histogram");
                NotifyPropertyChanged("HistogramMin");
                NotifyPropertyChanged("HistogramMax");
                // reenable rendering
                SuppressRender = false;
                if (image != null)
                {
                    image.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "Histogram")
                            NotifyPropertyChanged("Histogram");
                        else if (e.PropertyName == "HistogramMin")
                            NotifyPropertyChanged("HistogramMin");
                        else if (e.PropertyName == "HistogramMax")
                            NotifyPropertyChanged("HistogramMax");
                    };
                }
            }
        }

        /// <summary>
        /// Unlike the other two Use methods, this one does not change SuppressRender.
        /// </summary>
        public void UseZscale(VMFrameSceneImage image)
        {
            if (mImageForZscale != image)
            {
                mImageForZscale = image;
                NotifyPropertyChanged("ZscaleUmPerPixelValue");
                if (image != null)
                {
                    image.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "ZscaleUmPerPixelValue")
                            NotifyPropertyChanged("ZscaleUmPerPixelValue");
                    };
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns null when no view has subscribed to ViewGetImage. Otherwise it returns the
        /// view's bitmap, which can itself be null.
        /// </summary>
        public BitmapSource GetSceneViewAsImage()
        {
            return ViewGetImage == null ? null : ViewGetImage(this);
        }

    }
}
