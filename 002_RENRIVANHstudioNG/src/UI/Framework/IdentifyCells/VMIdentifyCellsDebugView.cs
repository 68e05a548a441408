using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Framework.IdentifyCells
{
    /// <summary>
    /// View model for the new viewing of debug data from identify cells detection
    /// </summary>
    public class VMIdentifyCellsDebugView : VMBase
    {
        /// <summary>
        /// Base class for debug settings
        /// </summary>
        public abstract class VMSetting : VMBase
        {
            /// <summary>
            /// Backing field for <see cref="Setting"/>
            /// </summary>
            private SegmentationSettings mSetting;

            /// <summary>
            /// Event fired when the value is changed within the application (not triggered by update of the property due to MVVM bindings)
            /// </summary>
            public event Action Changed;

            /// <summary>
            /// Sets the reference to the field this setting represents
            /// </summary>
            public FieldInfo Field { get; set; }

            /// <summary>
            /// Gets the name of the setting
            /// </summary>
            public string Name { get { return Field.Name; } }

            /// <summary>
            /// Sets the reference to the settings instance with which this setting belongs
            /// </summary>
            public SegmentationSettings Setting
            {
                get { return mSetting; }
                set
                {
                    mSetting = value;
                    // Replacing the instance only refreshes the displayed value and never raises
                    // Changed, so UpdateHandlerSettings does not push settings back to the
                    // settings view model.
                    OnSettingUpdated();
                }
            }

            /// <summary>
            /// Called when the setting instance is replaced
            /// </summary>
            protected abstract void OnSettingUpdated();

            /// <summary>
            /// Fires the changed event
            /// </summary>
            protected void FireChanged()
            {
                // Changed is raised only from the value setters, that is, for edits made in the
                // debug window.
                if (Changed != null)
                {
                    Changed();
                }
            }
        }

        /// <summary>
        /// View model for the view of a general setting
        /// </summary>
        public class VMSettingGeneral : VMSetting
        {
            /// <summary>
            /// Backing field for <see cref="ValueString"/>
            /// </summary>
            private string mValueString;

            /// <summary>
            /// Gets or sets the value of the setting as string when possible
            /// </summary>
            public string ValueString
            {
                get { return mValueString; }
                // A value that fails to parse leaves the field unchanged, and re-reading the field
                // then resets the text to the stored value. Changed is raised either way.
                set { ToSettingFromString(value); OnSettingUpdated(); FireChanged(); }
            }

            /// <summary>
            /// Gets whether or not the value can be edited
            /// </summary>
            public bool CanEdit { get { return Field.FieldType == typeof(float) || Field.FieldType == typeof(double) || Field.FieldType == typeof(int) || Field.FieldType == typeof(byte); } }

            /// <summary>
            /// Called when the setting instance is replaced
            /// </summary>
            protected override void OnSettingUpdated()
            {
                // Collections show their element count and null shows an empty string; neither is
                // editable, since CanEdit covers only float, double, int and byte.
                string valueString = string.Empty;
                var value = Field.GetValue(Setting);
                if (value is System.Collections.ICollection)
                {
                    valueString = ((System.Collections.ICollection)value).Count.ToString();
                }
                else if (value != null)
                {
                    valueString = value.ToString();
                }
                mValueString = valueString;
                NotifyPropertyChanged("ValueString");
            }

            private void ToSettingFromString(string value)
            {
                // Parsing uses the current culture, matching ToString above: "0,5" reads as 0.5
                // under a culture with a comma decimal separator but as 5 under en-US.
                if (Field.FieldType == typeof(float))
                {
                    float fVal;
                    if (float.TryParse(value, out fVal))
                    {
                        Field.SetValue(Setting, fVal);
                    }
                }
                else if (Field.FieldType == typeof(double))
                {
                    double dVal;
                    if (double.TryParse(value, out dVal))
                    {
                        Field.SetValue(Setting, dVal);
                    }
                }
                else if (Field.FieldType == typeof(int))
                {
                    int iVal;
                    if (int.TryParse(value, out iVal))
                    {
                        Field.SetValue(Setting, iVal);
                    }
                }
                else if (Field.FieldType == typeof(byte))
                {
                    // Values outside 0 to 255 fail to parse and leave the field unchanged.
                    byte bVal;
                    if (byte.TryParse(value, out bVal))
                    {
                        Field.SetValue(Setting, bVal);
                    }
                }
                else if (Field.FieldType == typeof(bool))
                {
                    bool boolVal;
                    if (bool.TryParse(value, out boolVal))
                    {
                        Field.SetValue(Setting, boolVal);
                    }
                }
            }
        }

        /// <summary>
        /// View model for the view of a boolean setting
        /// </summary>
        public class VMSettingBool : VMSetting
        {
            /// <summary>
            /// Gets or sets the value of the setting when possible
            /// </summary>
            public bool ValueBool
            {
                // Reads straight from the field, so the checkbox always shows the value held by
                // the current settings instance.
                get { return (bool)Field.GetValue(Setting); }
                // Writes directly into the bound settings instance, then raises Changed, which
                // hands the instance to the settings view model.
                set { Field.SetValue(Setting, value); NotifyPropertyChanged("ValueBool"); FireChanged(); }
            }

            /// <summary>
            /// Called when the setting instance is replaced
            /// </summary>
            protected override void OnSettingUpdated()
            {
                NotifyPropertyChanged("ValueBool");
            }
        }

        /// <summary>
        /// Contains a reference to the settings view model from which this view model belongs (to sync some settings)
        /// </summary>
        private VMIdentifyCellsSettings mSettingsVM;
        /// <summary>
        /// Contains a reference to the handler
        /// </summary>
        private SegmentationHandler mHandler;
        /// <summary>
        /// Contains a reference to the settings stored within this object
        /// </summary>
        private SegmentationSettings mHandlerSettings;
        /// <summary>
        /// List of all settings
        /// </summary>
        private List<VMSetting> mSettingsList = new List<VMSetting>();

        /// <summary>
        /// Gets a list view models for each handler settings setting instance
        /// </summary>
        public List<VMSetting> AllSettings { get { return mSettingsList; } }

        /// <summary>
        /// Backing field for <see cref="Available"/>
        /// </summary>
        private bool mAvailable;
        /// <summary>
        /// Gets or sets whether or not debug data is available
        /// </summary>
        public bool Available { get { return mAvailable; } set { mAvailable = value; NotifyPropertyChanged("Available"); } }

        /// <summary>
        /// Backing field for <see cref="Enabled"/>
        /// </summary>
        private bool mEnabled;
        /// <summary>
        /// Gets or sets whether or not debug handling is enabled
        /// </summary>
        public bool Enabled
        {
            get { return mEnabled; }
            set
            {
                mEnabled = value;
                // Without a handler only the flag is stored; FrameSet applies it once a handler
                // arrives.
                if (mHandler != null)
                {
                    mHandler.EnableDebug(mEnabled);
                }
                NotifyPropertyChanged("Enabled");
            }
        }

        /// <summary>
        /// Backing field for <see cref="DebugTexts"/>
        /// </summary>
        private List<string> mDebugTexts;
        /// <summary>
        /// Gets or sets the debug information in text form
        /// </summary>
        public List<string> DebugTexts { get { return mDebugTexts; } set { mDebugTexts = value; NotifyPropertyChanged("DebugTexts"); } }

        /// <summary>
        /// Backing field for <see cref="DebugImages"/>
        /// </summary>
        private List<SegmentationDebugImage> mDebugImages;
        /// <summary>
        /// Gets or sets the debug information in image form
        /// </summary>
        public List<SegmentationDebugImage> DebugImages { get { return mDebugImages; } set { mDebugImages = value; NotifyPropertyChanged("DebugImages"); } }

        /// <summary>
        /// Backing field for <see cref="SelectedDebugImage"/>
        /// </summary>
        private SegmentationDebugImage mSelectedDebugImage;
        /// <summary>
        /// Gets or sets the selected debug image information
        /// </summary>
        public SegmentationDebugImage SelectedDebugImage
        {
            get { return mSelectedDebugImage; }
            set
            {
                // Compared by reference: reselecting the same instance does nothing, while an
                // image with the same name from a new grab counts as a change.
                if (mSelectedDebugImage != value)
                {
                    mSelectedDebugImage = value;
                    // Bitmap and histogram are rebuilt before notifying, so bindings see the new
                    // images together with the new selection.
                    UpdateDebugImage();
                    UpdateDebugImageHistogram();
                    NotifyPropertyChanged("SelectedDebugImage");
                }
            }
        }

        /// <summary>
        /// Gets the command to unselect the debug image so it is off screen
        /// </summary>
        public ICommand UnselectDebugImageCommand
        {
            get
            {
                // Enabled only while an image is selected.
                return new RelayCommand(_ => { SelectedDebugImage = null; }, p => SelectedDebugImage != null);
            }
        }

        /// <summary>
        /// Gets the command to apply the adjusted settings to the file settings
        /// </summary>
        public ICommand ApplySettingsCommand
        {
            get
            {
                // Hands over this view model's instance itself; afterwards both view models hold
                // the same object, so later edits here reach it directly until
                // UpdateHandlerSettings binds a new one.
                return new RelayCommand(_ => { mSettingsVM.HandlerSettings = mHandlerSettings; });
            }
        }

        /// <summary>
        /// Gets the command to revert the adjusted settings to the settings used in the parent view
        /// </summary>
        public ICommand RevertSettingsCommand
        {
            get
            {
                // Rebuilds handler settings from the user settings, replacing whatever was applied
                // from this window.
                return new RelayCommand(_ => { mSettingsVM.HandlerSettings = mSettingsVM.UserSettings.ToHandlerSettings(); });
            }
        }

        /// <summary>
        /// Backing field for <see cref="DebugImageBitmap"/>
        /// </summary>
        private BitmapSource mDebugImage;
        /// <summary>
        /// Gets or sets the debug information in image form
        /// </summary>
        public BitmapSource DebugImageBitmap { get { return mDebugImage; } set { mDebugImage = value; NotifyPropertyChanged("DebugImageBitmap"); } }

        /// <summary>
        /// Backing field for <see cref="DebugImageHistogramBitmap"/>
        /// </summary>
        private BitmapSource mDebugImageHistogramBitmap;
        /// <summary>
        /// Gets or sets the histogram of the debug image black and white
        /// </summary>
        public BitmapSource DebugImageHistogramBitmap { get { return mDebugImageHistogramBitmap; } set { mDebugImageHistogramBitmap = value; NotifyPropertyChanged("DebugImageHistogramBitmap"); } }

        /// <summary>
        /// Backing field for <see cref="DebugImageHistogramLogScale"/>
        /// </summary>
        private bool mDebugImageHistogramLogScale = true;
        /// <summary>
        /// Gets or sets whether or not the histogram should be shown in log-scale
        /// </summary>
        public bool DebugImageHistogramLogScale { get { return mDebugImageHistogramLogScale; } set { mDebugImageHistogramLogScale = value; UpdateDebugImageHistogram(); NotifyPropertyChanged("DebugImageHistogramLogScale"); } }

        /// <summary>
        /// Initializes all components of an instance of <see cref="VMIdentifyCellsDebugView"/> class
        /// </summary>
        /// <param name="settings"></param>
        public VMIdentifyCellsDebugView(VMIdentifyCellsSettings settings)
        {
            mSettingsVM = settings;
            // Rows are built once from the type's fields; they show values only after
            // UpdateHandlerSettings supplies an instance.
            ReflectSettingsList();
        }

        /// <summary>
        /// Should be called when the frame view model has been unset to properly clean up after the frame so the application is ready to show another frame
        /// </summary>
        public void FrameUnset()
        {
            mHandler = null;
            Available = false;
            SelectedDebugImage = null;
            DebugTexts = null;
            DebugImages = null;
        }

        /// <summary>
        /// Should be called when a frame is set to update the interface for the new frame
        /// </summary>
        /// <param name="handler">handler to use when grabbing debug data in the UI, or null if no debug abilities is needed</param>
        public void FrameSet(SegmentationHandler handler)
        {
            mHandler = handler;
            // Available follows the handler alone; Enabled is a separate user choice kept across
            // frames.
            Available = mHandler != null;
            if (Available && Enabled)
            {
                // Re-applies the stored debug choice to the new handler.
                mHandler.EnableDebug(true);
            }
        }

        /// <summary>
        /// Should be called when debug data should be fetched from the handler to the UI
        /// </summary>
        public void GrabDebug()
        {
            if (Available && Enabled)
            {
                var newDebugTexts = mHandler.GetDebugTexts();
                var newDebugImages = mHandler.GetDebugImages();
                // Keeps the selection across grabs: an image with the same name from the new grab
                // replaces it, and if none exists the old image is appended so it stays listed.
                var newSelectedDebugImage = mSelectedDebugImage;
                if (mSelectedDebugImage != null)
                {
                    newSelectedDebugImage = newDebugImages.FirstOrDefault(a => a.Name == mSelectedDebugImage.Name);
                    if (newSelectedDebugImage == null)
                    {
                        newSelectedDebugImage = mSelectedDebugImage;
                        newDebugImages.Add(newSelectedDebugImage);
                    }
                }

                // The list is replaced before the selection so the selected item is part of the
                // list the ListBox shows.
                DebugImages = newDebugImages;
                SelectedDebugImage = newSelectedDebugImage;
                DebugTexts = newDebugTexts;
            }
        }

        /// <summary>
        /// Should be called when the settings used by the handler are changed to update the interface for the new settings
        /// </summary>
        /// <param name="handlerSettings">current handler settings used</param>
        public void UpdateHandlerSettings(SegmentationSettings handlerSettings)
        {
            // Rows are bound to the instance returned by Copy, not to handlerSettings itself;
            // handlerSettings must not be null.
            mHandlerSettings = handlerSettings.Copy();
            foreach (VMSetting i in mSettingsList)
            {
                // Each row re-reads its displayed value from the new instance.
                i.Setting = mHandlerSettings;
            }
        }

        /// <summary>
        /// This function reflects all the settings in the settings class to display to allow the user to change the settings for debugging
        /// </summary>
        private void ReflectSettingsList()
        {
            mSettingsList.Clear();
            // Only public instance fields are listed; properties never appear. Bool fields get a
            // checkbox row, all others a text row.
            FieldInfo[] fields = typeof(SegmentationSettings).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo fi in fields)
            {
                VMSetting setting;
                if (fi.FieldType == typeof(bool))
                {
                    setting = new VMSettingBool();
                }
                else
                {
                    setting = new VMSettingGeneral();
                }
                setting.Field = fi;
                // Every edit in any row is applied to the settings view model at once, without
                // pressing Apply.
                setting.Changed += () => { ApplySettingsCommand.Execute(null); };
                mSettingsList.Add(setting);
            }
        }

        /// <summary>
        /// Updates the binding of the debug image bitmap
        /// </summary>
        private void UpdateDebugImage()
        {
            if (mSelectedDebugImage != null)
            {
                // Gray8 uses one byte per pixel, so the stride equals Width and Data must hold at
                // least Width*Height bytes; 640 by 480 needs 307200 bytes.
                DebugImageBitmap = BitmapSource.Create(mSelectedDebugImage.Width, mSelectedDebugImage.Height, 96d, 96d, PixelFormats.Gray8, null, mSelectedDebugImage.Data, mSelectedDebugImage.Width);
            }
            else
            {
                DebugImageBitmap = null;
            }
        }

        /// <summary>
        /// Updates the binding of the debug image histogram
        /// </summary>
        private void UpdateDebugImageHistogram()
        {
            if (mSelectedDebugImage != null)
            {
                unsafe
                {
                    // Pins the array so the garbage collector cannot move it; the pointer is valid
                    // only inside this block.
                    fixed (byte* dataptr = mSelectedDebugImage.Data)
                    {
                        // Stride is passed as Width, one byte per Gray8 pixel as in
                        // UpdateDebugImage.
                        DebugImageHistogramBitmap = GraphicsTools.GetHistogramImageGray8U(new IntPtr(dataptr), mSelectedDebugImage.Width, mSelectedDebugImage.Width, mSelectedDebugImage.Height, DebugImageHistogramLogScale);
                    }
                }
            }
            else
            {
                DebugImageHistogramBitmap = null;
            }
        }
    }
}
