using MahApps.Metro.IconPacks;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using RENRIVAN.UIBase.Metro;

namespace RENRIVAN.HstudioNG.UI.Framework.IdentifyCells
{
    /// <summary>
    /// Contains the user settings of what is shown in the UI
    /// </summary>
    public class VMIdentifyCellsSettings : VMBase
    {
        /// <summary>
        /// False right after Load and true after any edit; ToHandlerSettings uses this to decide
        /// whether the stored old-revision handler settings still apply.
        /// </summary>
        private bool mHasChangedUserSettings = false;
        
        /// <summary>
        /// Enumerates the segmentation threshold methods in a way easily read by the user when displayed in lists, etc.
        /// </summary>
        public class VMSegmentationThreshMethod
        {
            public string Name { get; set; }
            public SegmentationThresholdMethod Method { get; set; }
        }

        /// <summary>
        /// Segmentation threshold methods in a way easily read by the user when displayed in lists, etc.
        /// </summary>
        private readonly List<VMSegmentationThreshMethod> mThreshMethods = new List<VMSegmentationThreshMethod>
        { new VMSegmentationThreshMethod() { Name="Manual", Method=SegmentationThresholdMethod.Manual },
          new VMSegmentationThreshMethod() { Name="Auto - Minimum Error", Method=SegmentationThresholdMethod.MinikmumError },
          new VMSegmentationThreshMethod() { Name="Auto - Otsu", Method=SegmentationThresholdMethod.Otsu },
          new VMSegmentationThreshMethod() { Name="Auto - Otsu in blocks", Method=SegmentationThresholdMethod.OtsuBlocks },
          new VMSegmentationThreshMethod() { Name="Auto - Adaptive tophat", Method=SegmentationThresholdMethod.AdaptiveTopHat },
          new VMSegmentationThreshMethod() { Name="Auto - Adaptive mean", Method=SegmentationThresholdMethod.AdaptiveMean },

          new VMSegmentationThreshMethod() { Name="Auto - Adaptive gaussian", Method=SegmentationThresholdMethod.AdaptiveGaussian },
          new VMSegmentationThreshMethod() { Name="Auto - Double Otsu", Method=SegmentationThresholdMethod.DoubleOtsu },
          new VMSegmentationThreshMethod() { Name="Auto - Double adaptive mean", Method=SegmentationThresholdMethod.DoubleAdaptiveMean },
          new VMSegmentationThreshMethod() { Name="Auto - Double adaptive gaussian", Method=SegmentationThresholdMethod.DoubleAdaptiveGaussian }
        };
        /// <summary>
        /// Gets the list of available thresholding methods in a user-readable form
        /// </summary>
        public List<VMSegmentationThreshMethod> ThresholdMethods { get { return mThreshMethods; } }
        /// <summary>
        /// Gets and sets the segmentation threshold method from the user settings
        /// </summary>
        public VMSegmentationThreshMethod ThresholdMethod
        {
            // Falls back to the first entry ("Manual") when the stored method has no entry in the
            // list, so a bound selector never gets null.
            get { return mThreshMethods.FirstOrDefault(m => m.Method == UserSettings.ThresholdMethod) ?? mThreshMethods.First(); }
            set
            {
                // value must not be null, since its Method is read directly.
                UserSettings.ThresholdMethod = value.Method;
                NotifyPropertyChanged("ThresholdMethod");
                NotifyPropertyChanged("UserSettings");
                // The flag must be set before ToHandlerSettings, otherwise the first edit after
                // Load would still yield the old-revision handler settings. The other setters
                // follow the same order.
                mHasChangedUserSettings = true;
                ToHandlerSettings();
            }
        }

        /// <summary>
        /// Gets and sets the segmentation threshold from the user settings
        /// </summary>
        public int Threshold
        {
            get { return UserSettings.ThresholdLevel; }
            set
            {
                UserSettings.ThresholdLevel = value;
                NotifyPropertyChanged("Threshold");
                NotifyPropertyChanged("UserSettings");
                mHasChangedUserSettings = true;
                ToHandlerSettings();
            }
        }

        /// <summary>
        /// Gets and sets the segmentation minimum size of objects from the user settings
        /// </summary>
        public int MinObjectSize
        {
            get { return UserSettings.MinObjectSize; }
            set
            {
                UserSettings.MinObjectSize = value;
                NotifyPropertyChanged("MinObjectSize");
                NotifyPropertyChanged("UserSettings");
                mHasChangedUserSettings = true;
                ToHandlerSettings();
            }
        }

        /// <summary>
        /// Gets and sets whether or not presmoothing should be applied from the user settings
        /// </summary>
        public bool UsePreSmoothing
        {
            get { return UserSettings.PreSmooth; }
            set
            {
                UserSettings.PreSmooth = value;
                NotifyPropertyChanged("UsePreSmoothing");
                NotifyPropertyChanged("UserSettings");
                mHasChangedUserSettings = true;
                ToHandlerSettings();
            }
        }
        
        /// <summary>
        /// Gets whether or not manual steps exist
        /// </summary>
        public bool HasManualSteps { get { return mUserSettings.ManualSteps.Count > 0; } }
        /// <summary>
        /// Gets the number of manual steps currently active
        /// </summary>
        public int NbrOfManualSteps { get { return mUserSettings.ManualSteps.Count; } }

        /// <summary>
        /// Gets the user settings
        /// </summary>
        public SegmentationUserSettings UserSettings
        {
            get { return mUserSettings; }
            // Goes through Load, so assigning here also clears the redo stack and resets the
            // changed flag.
            set { Load(value); }
        }

        /// <summary>
        /// Sets the user settings to default values
        /// </summary>
        public ICommand SetDefaultCommand
        {
            // A new command is built on every read; it has no enable condition.
            get { return new RelayCommand(_ => { SetDefaults(); }); }
        }

        /// <summary>
        /// Contains the internally used user settings
        /// </summary>
        private SegmentationUserSettings mUserSettings = new SegmentationUserSettings();

        /// <summary>
        /// Gets the handler settings
        /// </summary>
        public SegmentationSettings HandlerSettings
        {
            get { return mHandlerSettings; }
            set { SetProperty(ref mHandlerSettings, value); }
        }
        /// <summary>
        /// Contains a reference to the active handler settings
        /// </summary>
        private SegmentationSettings mHandlerSettings;

        /// <summary>
        /// Contains a boolean indicating whether or not the old handler settings from the original revision were used so the user can be informed about it
        /// </summary>
        private bool mUsingOldRevisionHandlerSettings = false;

        /// <summary>
        /// Gets whether or not the old handler settings from the original revision is used instead of the currently specified settings
        /// </summary>
        public bool UsingOldRevisionHandlerSettings
        {
            get { return mUsingOldRevisionHandlerSettings; }
            set
            {
                mUsingOldRevisionHandlerSettings = value;
                NotifyPropertyChanged("UsingOldRevisionHandlerSettings");
            }

        }

        /// <summary>
        /// Contains the undo steps
        /// </summary>
        private Stack<SegmentationManualStep> mUndoManualSteps = new Stack<SegmentationManualStep>();

        /// <summary>
        /// Gives the command needed to undo the last manual step
        /// </summary>
        public ICommand UndoManualCommand
        {
            get
            {
                // The enable condition reads the live list, so the command enables as soon as a
                // step exists.
                return new RelayCommand(_ => { UndoManualStep(); }, p => mUserSettings.ManualSteps.Count > 0, "Undo", (FrameworkElement)Icons.Icon(PackIconModernKind.Previous), "Undo the last performed manual change");
            }
        }

        /// <summary>
        /// Gives the command needed to redo the last manual step if it were undoed
        /// </summary>
        public ICommand RedoManualCommand
        {
            get
            {
                // Enabled only while undone steps remain; adding a new step or clearing empties
                // the redo stack and disables it.
                return new RelayCommand(_ => { RedoManualStep(); }, p => mUndoManualSteps.Count > 0, "Redo", (FrameworkElement)Icons.Icon(PackIconModernKind.Next), "Redo the last undoed manual change");
            }
        }

        /// <summary>
        /// Gives the command needed to clear all manual changes
        /// </summary>
        public ICommand ClearAllManualCommand
        {
            get
            {
                return new RelayCommand(_ => { ClearManualSteps(); }, p => mUserSettings.ManualSteps.Count > 0, "Remove all", (FrameworkElement)Icons.Icon(PackIconFontAwesomeKind.TrashAltRegular), "Remove all manual changes");
            }
        }

        /// <summary>
        /// Loads a copy of the given user settings
        /// </summary>
        /// <param name="userSettings"></param>
        public void Load(SegmentationUserSettings userSettings)
        {
            // Redo steps belong to the previous settings and must not be reapplied onto the newly
            // loaded ones.
            mUndoManualSteps.Clear();

            mUserSettings = new SegmentationUserSettings(userSettings);

            NotifyPropertyChanged("ThresholdMethod");
            NotifyPropertyChanged("Threshold");
            NotifyPropertyChanged("MinObjectSize");
            NotifyPropertyChanged("UsePreSmoothing");
            NotifyPropertyChanged("HasManualSteps");
            NotifyPropertyChanged("NbrOfManualSteps");
            NotifyPropertyChanged("UserSettings");
            // Reset before ToHandlerSettings so freshly loaded settings may use their stored
            // old-revision handler settings.
            mHasChangedUserSettings = false;
            ToHandlerSettings();
        }

        /// <summary>
        /// Adds the given manual step to the user settings
        /// </summary>
        /// <param name="step">manual step to apply when performing segmentation</param>
        public void AddManualStep(SegmentationManualStep step)
        {
            // A null step is ignored and raises no notification.
            if (step != null)
            {
                mUserSettings.ManualSteps.Add(step);
                // A new step invalidates the redo history: after adding A and B, undoing B and
                // then adding C, B can no longer be redone.
                mUndoManualSteps.Clear();
                NotifyPropertyChanged("HasManualSteps");
                NotifyPropertyChanged("NbrOfManualSteps");
                NotifyPropertyChanged("UserSettings");
                mHasChangedUserSettings = true;
                ToHandlerSettings();
            }
        }

        /// <summary>
        /// Undoes the last manual step added
        /// </summary>
        public void UndoManualStep()
        {
            if (mUserSettings.ManualSteps.Count > 0)
            {
                // Moves the last step onto the redo stack, so redo restores steps in reverse undo
                // order: undoing C then B and redoing twice gives B then C again.
                mUndoManualSteps.Push(mUserSettings.ManualSteps.Last());
                mUserSettings.ManualSteps.RemoveAt(mUserSettings.ManualSteps.Count - 1);
                
                NotifyPropertyChanged("HasManualSteps");
                NotifyPropertyChanged("NbrOfManualSteps");
                NotifyPropertyChanged("UserSettings");
                mHasChangedUserSettings = true;
                ToHandlerSettings();
            }
        }

        /// <summary>
        /// Redoes the last manual step added
        /// </summary>
        public void RedoManualStep()
        {
            if (mUndoManualSteps.Count > 0)
            {
                mUserSettings.ManualSteps.Add(mUndoManualSteps.Pop());
                
                NotifyPropertyChanged("HasManualSteps");
                NotifyPropertyChanged("NbrOfManualSteps");
                NotifyPropertyChanged("UserSettings");
                mHasChangedUserSettings = true;
                ToHandlerSettings();
            }
        }

        /// <summary>
        /// Clears all manual steps
        /// </summary>
        public void ClearManualSteps()
        {
            // Clearing also empties the redo stack, so cleared steps cannot be brought back with
            // redo. It counts as an edit even when the list was already empty.
            mUserSettings.ManualSteps.Clear();
            mUndoManualSteps.Clear();
            
            NotifyPropertyChanged("HasManualSteps");
            NotifyPropertyChanged("NbrOfManualSteps");
            NotifyPropertyChanged("UserSettings");
            mHasChangedUserSettings = true;
            ToHandlerSettings();
        }

        /// <summary>
        /// Sets all settings to their defaults
        /// </summary>
        public void SetDefaults()
        {
            // Defaults count as an edit, so any old-revision handler settings are dropped from
            // here on.
            mUserSettings = SegmentationUserSettings.Defaults();

            NotifyPropertyChanged("ThresholdMethod");
            NotifyPropertyChanged("Threshold");
            NotifyPropertyChanged("MinObjectSize");
            NotifyPropertyChanged("UsePreSmoothing");
            NotifyPropertyChanged("HasManualSteps");
            NotifyPropertyChanged("NbrOfManualSteps");
            NotifyPropertyChanged("UserSettings");
            mHasChangedUserSettings = true;
            ToHandlerSettings();
        }
        /// <summary>
        /// Converts the user settings to the handler settings that are needed to operate with
        /// </summary>
        private void ToHandlerSettings()
        {
            // Old-revision handler settings are used only while nothing has been edited since
            // Load; any edit rebuilds the handler settings from the user settings.
            if (mUserSettings.HasOldRevisionHandlerSettings() && !mHasChangedUserSettings)
            {
                HandlerSettings = mUserSettings.GetOldRevisionHandlerSettings();
                // Exposed so the UI can tell the user that the stored settings, not the current
                // user settings, are in effect.
                UsingOldRevisionHandlerSettings = true;
            }
            else
            {
                HandlerSettings = mUserSettings.ToHandlerSettings();
                UsingOldRevisionHandlerSettings = false;
            }
        }
    }
}
