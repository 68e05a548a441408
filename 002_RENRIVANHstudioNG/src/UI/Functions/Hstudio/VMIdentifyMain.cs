namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using RENRIVAN.HstudioNG.UI.Framework.IdentifyCells;
    using RENRIVAN.ImageApplications.Segmentation;
    using RENRIVAN.HstudioNG.Models.Analysis;
    using RENRIVAN.HstudioNG.Models.Legacy;
    using RENRIVAN.HstudioNG.UI.Framework.Legacy;
    using RENRIVAN.UIBase;
    using RENRIVAN.WPFElements;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Represents a view model for cell identification.
    /// </summary>
    public class VMIdentifyMain : VMHstudioMainView
    {
        /// <summary>
        /// Indicates the FLS overlay mode.
        /// </summary>
        private enum FlsOverlayMode
        {
            /// <summary>
            /// ChangeFlsOverlay cycles through these in the order Mixed, None, FlsOnly, then back
            /// to Mixed.
            /// </summary>
            Mixed,
            None,
            FlsOnly,
        }

        /// <summary>
        /// Backing field for <see cref="FlsOverlayMode"/>
        /// </summary>
        private FlsOverlayMode mFlsOverlayMode = FlsOverlayMode.None;

        /// <summary>
        /// Backing field for <see cref="AutoSave"/>.
        /// </summary>
        private bool mAutoSave = true;

        /// <summary>
        /// Backing field for <see cref="ContrastAdjustment"/>.
        /// </summary>
        private float mContrastAdjustment;

        /// <summary>
        /// Backing field for <see cref="FlsOverlayIconPath"/>.
        /// </summary>
        private string mFlsOverlayIconPath = "/Resources/Images/HoloFlsMixed.png";

        /// <summary>
        /// Backing field for <see cref="ShowFlsOverlay"/>.
        /// </summary>
        private bool mShowFlsOverlay;
        
        /// <summary>
        /// Backing field for <see cref="ShowFlsOverlayTransparent"/>
        /// </summary>
        private bool mShowFlsOverlayTransparent;

        /// <summary>
        /// Backing field for <see cref="ShowFlsOverlaySaturated"/>
        /// </summary>
        private bool mShowFlsOverlaySaturated;

        /// <summary>
        /// Backing field for <see cref="FlsOverlayOpacity"/>
        /// </summary>
        private double mFlsOverlayOpacity;

        /// <summary>
        /// Initializes a new instance of the <see cref="VMIdentifyMain"/> class.
        /// </summary>
        /// <param name="main">The main view model.</param>
        /// <param name="workspace">The workspace provider.</param>
        /// <param name="uiServices">The UI services.</param>
        public VMIdentifyMain(VMHstudio main, IWorkspace workspace, IUIServices uiServices)
            : base(main, workspace, uiServices)
        {
            this.IdentifyCells = new VMIdentifyCells(null);
            // A new Result refreshes the frame list only while the view is active. A new Frame
            // re-notifies SelectedFlsImage and FlsFrameIsSelected, because both are read from the
            // frame.
            this.IdentifyCells.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(RENRIVAN.HstudioNG.UI.Framework.IdentifyCells.VMIdentifyCells.Result))
                {
                    if (this.IsViewActive)
                    {
                        this.UpdateFrameListData();
                    }
                }
                else if (e.PropertyName == nameof(RENRIVAN.HstudioNG.UI.Framework.IdentifyCells.VMIdentifyCells.Frame))
                {
                    this.NotifyPropertyChanged(nameof(this.SelectedFlsImage));
                    this.NotifyPropertyChanged(nameof(this.FlsFrameIsSelected));
                }
            };

            // Init FLS overlay view.
            this.ShowFlsOverlay = true;
            // The defaults are an overlay that is shown, transparent, not saturated and fully
            // opaque. SelectedFlsImage is re-notified here, but it reads as null until a frame is
            // set.
            this.ShowFlsOverlayTransparent = true;
            this.ShowFlsOverlaySaturated = false;
            this.FlsOverlayOpacity = 1.0;
        }

        /// <summary>
        /// Gets the view model for the cell identification settings/results.
        /// </summary>
        public VMIdentifyCells IdentifyCells { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically save changes instead of asking for confirmation.
        /// </summary>
        public bool AutoSave
        {
            get
            {
                return this.mAutoSave;
            }

            set
            {
                this.SetProperty(ref this.mAutoSave, value, nameof(this.AutoSave));
            }
        }

        /// <summary>
        /// Gets or sets the contrast adjustment.
        /// </summary>
        public float ContrastAdjustment
        {
            get 
            {
                return this.mContrastAdjustment; 
            }

            set 
            {
                this.SetProperty(ref this.mContrastAdjustment, value, nameof(this.ContrastAdjustment)); 
            }
        }

        /// <summary>
        /// Gets the FLS overlay icon path.
        /// </summary>
        public string FlsOverlayIconPath
        {
            get
            {
                return this.mFlsOverlayIconPath;
            }

            set
            {
                this.SetProperty(ref this.mFlsOverlayIconPath, value, nameof(this.FlsOverlayIconPath));
            }
        }

        /// <summary>
        /// Gets the saturated overlay icon path.
        /// </summary>
        public string SaturatedOverlayIconPath
        {
            get
            {
                return "/Resources/Images/FlsSaturated.png";
            }
        }

        #region Viewer
        /// <summary>
        /// Gets the FLS image.
        /// </summary>
        public WriteableBitmap SelectedFlsImage
        {
            get
            {
                // This is computed on every read from the transparent and saturated flags, and it
                // is null when no frame is selected. The setters of both flags raise a change
                // notification for it.
                return this.IdentifyCells.Frame?.Model.GetFlsImage(this.ShowFlsOverlayTransparent, this.ShowFlsOverlaySaturated);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the FLS overlay is displayed.
        /// </summary>
        public bool ShowFlsOverlay
        {
            get
            {
                return this.mShowFlsOverlay;
            }

            set
            {
                this.SetProperty(ref this.mShowFlsOverlay, value, nameof(this.ShowFlsOverlay)); 
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the FLS overlay is transparent.
        /// </summary>
        public bool ShowFlsOverlayTransparent
        {
            get
            {
                return this.mShowFlsOverlayTransparent;
            }

            set
            {
                // The image is re-notified only when SetProperty reports a change.
                if (this.SetProperty(ref this.mShowFlsOverlayTransparent, value, nameof(this.ShowFlsOverlayTransparent)))
                {
                    this.NotifyPropertyChanged(nameof(this.SelectedFlsImage));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the FLS overlay is saturated.
        /// </summary>
        public bool ShowFlsOverlaySaturated
        {
            get
            {
                return this.mShowFlsOverlaySaturated;
            }

            set
            {
                if (this.SetProperty(ref this.mShowFlsOverlaySaturated, value, nameof(this.ShowFlsOverlaySaturated)))
                {
                    this.NotifyPropertyChanged(nameof(this.SelectedFlsImage));
                }
            }
        }

        /// <summary>
        /// Gets or sets the opacity value for the FLS overlay.
        /// </summary>
        public double FlsOverlayOpacity
        {
            get
            {
                return this.mFlsOverlayOpacity;
            }

            set
            {
                this.SetProperty(ref this.mFlsOverlayOpacity, value, nameof(this.FlsOverlayOpacity)); 
            }
        }

        /// <summary>
        /// Gets a value indicating whether the currently selected frame has FLS information.
        /// </summary>
        public bool FlsFrameIsSelected
        {
            get
            {
                // Comparing with true turns a null anywhere in the chain into false.
                return this.IdentifyCells?.Frame?.Model?.HasFluorescence == true;
            }
        }
        #endregion

        #region Toolbar
        /// <summary>
        /// Gets the apply command.
        /// </summary>
        public ICommand ApplyCommand
        {
            get
            {
                // A new command is created on each read. Apply is enabled only for a valid,
                // current result that differs from what is stored on the frame.
                return new RelayCommand(
                    p =>
                    {
                        this.SaveCurrent();
                    },
                    p =>
                    {
                        return !this.IdentifyCells.IsCalculating
                            && this.IsResultValidAndCurrent(this.IdentifyCells.Result)
                            && !this.IsResultSaved(this.IdentifyCells.Result.SegmentationResult);
                    });
            }
        }

        /// <summary>
        /// Gets the apply checked command.
        /// </summary>
        public ICommand ApplyCheckedCommand
        {
            get
            {
                return new RelayCommand(
                    async p =>
                   {
                       await this.ApplyToInteractiveAsync(this.Workspace.CheckedFrames);
                   },
                   p =>
                   {
                       // Unlike Apply, this does not require the result to be unsaved, so it also
                       // runs when the current frame is already stored.
                       return this.Workspace.HasCheckedFrames
                           && !this.IdentifyCells.IsCalculating
                           && this.IsResultValidAndCurrent(this.IdentifyCells.Result);
                   });
            }
        }

        /// <summary>
        /// Gets the apply all command.
        /// </summary>
        public ICommand ApplyAllCommand
        {
            get
            {
                return new RelayCommand(
                    async p => 
                    { 
                        await this.ApplyToInteractiveAsync(this.Workspace.Frames); 
                    },
                    p => 
                    { 
                        return this.Workspace.HasFrames 
                            && !this.IdentifyCells.IsCalculating 
                            && this.IsResultValidAndCurrent(this.IdentifyCells.Result); 
                    });
            }
        }

        /// <summary>
        /// Gets the revert command.
        /// </summary>
        public ICommand RevertCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        // This reloads the settings stored on the frame, or the defaults when none
                        // are stored. It is enabled only when they differ from the current ones.
                        this.IdentifyCells.Settings.Load(this.IdentifyCells.Frame.Model.SegmentationSettings ?? SegmentationUserSettings.Defaults());
                    },
                    p =>
                    {
                        return !this.IdentifyCells.IsCalculating
                            && this.IdentifyCells.Frame != null
                            && this.IdentifyCells.Frame.Model.SegmentationSettings != this.IdentifyCells.Settings.UserSettings;
                    });
            }
        }
        #endregion

        #region Debug
        /// <summary>
        /// Gets the show debug command.
        /// </summary>
        public ICommand ShowDebugCommand
        {
            get
            {
                return new RelayCommand(
                    async p =>
                    {
                        // The debug window opens only if it is not already shown. The finally
                        // block disables the debug view and clears its image after the window
                        // closes, even if Show throws.
                        if (!this.mUIServices.Windows.HasWindow(this.IdentifyCells.DebugView, true))
                        {
                            try
                            {
                                this.IdentifyCells.DebugView.Enabled = true;
                                await this.mUIServices.Windows.Show(this.IdentifyCells.DebugView, this.Main);
                            }
                            finally
                            {
                                this.IdentifyCells.DebugView.Enabled = false;
                                this.IdentifyCells.DebugView.SelectedDebugImage = null;
                            }
                        }
                    },
                    p =>
                    {
                        return this.IdentifyCells.DebugView.Available;
                    });
            }
        }

        /// <summary>
        /// Gets the change FLS overlay command.
        /// </summary>
        public ICommand ChangeFlsOverlayCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        this.ChangeFlsOverlay();
                    });
            }
        }
        #endregion

        /// <summary>
        /// Highlights a specified cell.
        /// </summary>
        /// <param name="cell">The cell to highlight.</param>
        public void HighlightCellByPosition(VMCell cell)
        {
            this.IdentifyCells.HighlightCellByPosition(cell);
        }

        /// <summary>
        /// Invoked when a frame has been selected by the user.
        /// </summary>
        /// <param name="frame">The frame.</param>
        protected override void OnWorkspaceFrameSelected(VMFrame frame)
        {
            // The pending result must be checked before Frame changes. IsResultValidAndCurrent
            // compares the result's frame GUID with the selected frame, so after the switch the
            // old result would no longer count and would be neither saved nor prompted for.
            if (this.IsViewActive && frame != this.IdentifyCells.Frame)
            {
                this.CheckAndSaveCurrent();
                this.IdentifyCells.IsActive = false;
                this.IdentifyCells.Frame = frame;
                if (this.IdentifyCells.Frame != null)
                {
                    // A frame with no stored settings starts from the defaults.
                    this.IdentifyCells.Settings.Load(this.IdentifyCells.Frame.Model.SegmentationSettings ?? SegmentationUserSettings.Defaults());
                }

                this.IdentifyCells.IsActive = true;
            }
        }

        /// <summary>
        /// Called when the view model's active state has changed to true.
        /// </summary>
        protected override void OnViewActivation()
        {
            // With no workspace or no selection the frame is null, and no settings are loaded.
            this.IdentifyCells.Frame = this.Workspace?.SelectedFrame;
            if (this.IdentifyCells.Frame != null)
            {
                this.IdentifyCells.Settings.Load(
                    this.IdentifyCells.Frame.Model.SegmentationSettings ?? SegmentationUserSettings.Defaults());
            }

            this.IdentifyCells.IsActive = true;
            // Result changes arriving while the view was inactive did not update the list, so the
            // update is done here.
            this.UpdateFrameListData();
        }

        /// <summary>
        /// Called when the view model's active state has changed to false.
        /// </summary>
        protected override void OnViewDeActivation()
        {
            this.IdentifyCells.IsActive = false;
            this.IdentifyCells.CancelManualMode();
            // Depending on AutoSave, pending changes are saved, or the user is asked, before
            // leaving the view.
            this.CheckAndSaveCurrent();
        }

        /// <summary>
        /// Pending changes are saved or discarded before closing. The return value is always false.
        /// </summary>
        protected override bool OnViewClosingInternal()
        {
            this.IdentifyCells.IsActive = false;
            this.CheckAndSaveCurrent();
            return false;
        }

        /// <summary>
        /// Determines whether the specified result is valid (i.e. corresponds to the current frame and current settings).
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns><c>true</c> if it is valid; otherwise <c>false</c>.</returns>
        private bool IsResultValidAndCurrent(VMIdentifyCells.VMIdentifyCellsResult result)
        {
            // A result counts as current only for the selected frame (same GUID) and settings
            // equal to the current user settings. Once either changes, the result is treated as
            // stale.
            return result != null
                && this.IdentifyCells.Frame != null
                && this.IdentifyCells.Frame.GUID == result.SegmentationResult.Frame.GUID
                && result.SegmentationResult.Settings == this.IdentifyCells.Settings.UserSettings;
        }

        /// <summary>
        /// Determines whether the specified result has been saved in the database.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns><c>true</c> if it has been saved, otherwise <c>false</c>.</returns>
        private bool IsResultSaved(SegmentationResult result)
        {
            // A result counts as saved only if every stored value matches: settings, cell count,
            // edge cell count and confluency. For example, a stored confluency of 42.0 against a
            // result of 42.5 counts as unsaved.
            return this.IdentifyCells.Frame != null
                && this.IdentifyCells.Frame.Model.HasSegmentation
                && this.IdentifyCells.Frame.Model.SegmentationSettings == result.Settings
                && this.IdentifyCells.Frame.Model.SegmentationResultNbrOfCells == result.NoOfCells
                && this.IdentifyCells.Frame.Model.SegmentationResultNbrOfEdgeCells == result.NoOfEdgeCells
                && this.IdentifyCells.Frame.Model.SegmentationResultConfluency == result.ConfluencyPercent;
        }

        /// <summary>
        /// Determines whether the database is online.
        /// </summary>
        /// <returns><c>true</c> if the database is online, otherwise <c>false</c>.</returns>
        private bool IsDatabaseOnline()
        {
            // Without a selected frame the database is treated as offline.
            return this.IdentifyCells.Frame != null
                && this.IdentifyCells.Frame.Model.Database.IsOnline;
        }

        /// <summary>
        /// Saves the current interactive results.
        /// </summary>
        private void SaveCurrent()
        {
            var result = this.IdentifyCells.Result;
            // A stale result or an offline database makes this a silent no-op. After saving, the
            // list entry is reset from the model, which clears its unsaved flag.
            if (this.IsResultValidAndCurrent(result) && this.IsDatabaseOnline())
            {
                result.SegmentationResult.Frame.SaveSegmentation(
                    result.SegmentationResult.Settings,
                    result.SegmentationResult.NoOfCells,
                    result.SegmentationResult.NoOfEdgeCells,
                    result.SegmentationResult.ConfluencyPercent);
                this.RestoreFrameListData();
            }
        }

        /// <summary>
        /// Checks and asks whether the current interactive results should be saved.
        /// </summary>
        private void CheckAndSaveCurrent()
        {
            var result = this.IdentifyCells.Result;
            // The prompt appears only for a current result that differs from the stored one. With
            // AutoSave on, the result is saved without asking.
            if (this.IsResultValidAndCurrent(result) && !this.IsResultSaved(result.SegmentationResult))
            {
                var save = true;
                if (!this.AutoSave)
                {
                    var showResult = this.mUIServices.MessageBoxes.Show(
                        "Save changes",
                        "The cell identification for the current frame has been changed. Do you want to save the changes?",
                        null,
                        MessageIcon.Question,
                        MessageOptions.YesNo);
                    // Only an explicit No discards the changes. Any other answer saves them.
                    if (showResult == MessageResult.No)
                    {
                        save = false;
                    }
                }

                if (save)
                {
                    this.SaveCurrent();
                }
                else
                {
                    // Discarding reloads the stored settings (or the defaults when none are stored),
                    // so the interactive result no longer matches and stops counting as pending.
                    this.IdentifyCells.Settings.Load(this.IdentifyCells.Frame.Model.SegmentationSettings ?? SegmentationUserSettings.Defaults());
                    this.RestoreFrameListData();
                }
            }
        }

        /// <summary>
        /// Updates the frame list data with the recent interactive results.
        /// </summary>
        private void UpdateFrameListData()
        {
            var result = this.IdentifyCells.Result;
            if (!this.IsResultValidAndCurrent(result))
            {
                return;
            }

            var segmResult = result.SegmentationResult;
            var vmFrame = this.Workspace.Frames
                .FirstOrDefault(f => f.GUID == segmResult.Frame.GUID) as VMFrameListFrame;
            if (vmFrame != null)
            {
                vmFrame.HasSegmentation = true;
                vmFrame.SetSegmentationResult(segmResult.NoOfCells, segmResult.ConfluencyPercent);
                // The entry is flagged unsaved when the frame has no stored segmentation or its
                // stored settings differ from the result's settings.
                vmFrame.HasUnsavedChanges = !segmResult.Frame.HasSegmentation || segmResult.Settings != segmResult.Frame.SegmentationSettings;
            }
        }

        /// <summary>
        /// Restores the long-term frame list data to coincide with the saved results.
        /// </summary>
        private void RestoreFrameListData()
        {
            var frame = this.IdentifyCells.Frame;
            if (frame != null)
            {
                var vmFrame = this.Workspace.Frames.FirstOrDefault(f => f.GUID == frame.GUID) as VMFrameListFrame;
                if (vmFrame != null)
                {
                    vmFrame.HasSegmentation = vmFrame.Model.HasSegmentation;
                    vmFrame.SetSegmentationResult(frame.Model.SegmentationResultNbrOfCells,  frame.Model.SegmentationResultConfluency);
                    // The entry now mirrors the stored model, so it has no unsaved changes.
                    vmFrame.HasUnsavedChanges = false;
                }
            }
        }

        /// <summary>
        /// Applies the settings of the interactive results to a list of frames.
        /// </summary>
        /// <param name="frames">The frames to apply the settings to.</param>
        private async Task ApplyToInteractiveAsync(List<VMFrame> frames)
        {
            var result = this.IdentifyCells.Result;
            // When the result is stale or the database is offline, nothing is applied, including
            // to the other frames.
            if (!this.IsResultValidAndCurrent(result) || !this.IsDatabaseOnline())
            {
                return;
            }

            var segmResult = result.SegmentationResult;
            // The interactive frame is saved from the existing result instead of being re-run. It
            // is then removed from the passed list, which is modified in place.
            if (frames.Count > 0 && frames.Any(f => f.GUID == segmResult.Frame.GUID))
            {
                this.SaveCurrent();
                frames.RemoveAll(f => f.GUID == segmResult.Frame.GUID);
            }

            if (frames.Count > 0)
            {
                // Working on a copy keeps the manual steps in the interactive result's settings.
                // The other frames are segmented without any manual steps.
                var settings = new SegmentationUserSettings();
                settings.Assign(segmResult.Settings);
                settings.ManualSteps.Clear();

                await this.FramesJobInteractiveAsync(
                    frames.Select(f => f.Model),
                    "Apply",
                    "Applying settings...",
                    0,
                    f =>
                    {
                        // Each remaining frame is segmented and saved separately, with the same
                        // copied settings.
                        var frameResult = SingleFrameSegmentation.Run(f, settings);
                        f.SaveSegmentation(
                            frameResult.Settings,
                            frameResult.NoOfCells,
                            frameResult.NoOfEdgeCells,
                            frameResult.ConfluencyPercent);
                    });
            }
        }

        private void ChangeFlsOverlay()
        {
            // Nothing happens for frames without fluorescence. The cycle is Mixed to None (overlay
            // hidden), None to FlsOnly (shown and opaque), and any other mode back to Mixed (shown
            // and transparent). The saturated flag is never changed here.
            if (this.IdentifyCells.Frame.Model.HasFluorescence)
            {
                switch (this.mFlsOverlayMode)
                {
                    case FlsOverlayMode.Mixed:
                        this.mFlsOverlayMode = FlsOverlayMode.None;
                        this.FlsOverlayIconPath = "/Resources/Images/HoloOnly.png";
                        this.ShowFlsOverlay = false;
                        break;
                    case FlsOverlayMode.None:
                        this.mFlsOverlayMode = FlsOverlayMode.FlsOnly;
                        this.FlsOverlayIconPath = "/Resources/Images/FlsOnly.png";
                        this.ShowFlsOverlay = true;
                        this.ShowFlsOverlayTransparent = false;
                        break;
                    default:
                        this.mFlsOverlayMode = FlsOverlayMode.Mixed;
                        this.FlsOverlayIconPath = "/Resources/Images/HoloFlsMixed.png";
                        this.ShowFlsOverlay = true;
                        this.ShowFlsOverlayTransparent = true;
                        break;
                }
            }
        }
    }
}
