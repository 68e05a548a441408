/*
 * Provides the view-model layer for data analyses. An abstract per-analysis view model wraps a
 * DataAnalysis model. A per-frame wrapper exposes each frame's color and inclusion. An abstract
 * main view mirrors the analyses held by DataAnalysisHandler.Instance. The main view listens to
 * the handler's AnalysesListChanged event and rebuilds its Analyses collection from each handler
 * analysis its subclass accepts, creating view models through CreateViewModel and selecting the
 * first new one. Selection changes and view activation make every analysis re-run
 * EvaluatePerformUpdate, which starts UpdateAsync only for the selected analysis of an active view
 * whose model requires an update. Saving, opening and closing go through the handler, with dialogs
 * for user choices and background jobs for loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using System.IO;
using RENRIVAN.WPFElements;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;


namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Base view model for one analysis shown inside a VMDataAnalysisMain; subclasses supply
    /// UpdateAsync and Dispose, and may override the save, close and update hooks.
    /// </summary>
    public abstract class VMDataAnalysis : VMView
    {
        #region Events/Handlers





        #endregion

        #region Data Properties
        /// <summary>
        /// The wrapped analysis, fixed at construction; Name and HasUnsavedChanges read through to
        /// it.
        /// </summary>
        public DataAnalysis Model
        {
            get;
        }
        /// <summary>
        /// Owning main view, used to test whether this analysis is the active one, to build the
        /// save filter and to bring the view forward before asking to save.
        /// </summary>
        public VMDataAnalysisMain MainView
        {
            get;
        }
        public string Name
        {
            get { return Model.Name; }
            // Writing a new name sets mNameChanged, which makes the next Save ask for a file
            // instead of overwriting the known one; assigning the same name does nothing and
            // raises no notification.
            set
            {
                if (Model.Name != value)
                {
                    Model.Name = value;
                    mNameChanged = true;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        /// <summary>
        /// True only when this analysis is the main view's selection and that view is itself
        /// active; EvaluatePerformUpdate uses it so analyses that are not shown do not update.
        /// </summary>
        public bool IsActiveView
        {
            get { return MainView.SelectedAnalysis == this && MainView.IsViewActive; }
        }
        /// <summary>
        /// When set, automatic updates are skipped, the main view's add-frames commands are
        /// disabled and the save prompt on close is skipped.
        /// </summary>
        public bool UpdateAborted
        {
            get { return mUpdateAborted; }
            protected set
            {
                mUpdateAborted = value;
                NotifyPropertyChanged("UpdateAborted");
            }
        }
        public bool HasUnsavedChanges
        {
            get { return Model.HasUnsavedChanges; }
        }
        #endregion


        #region Private/Protected Members

        /// <summary>
        /// Tracks a rename since the last save; cleared when the model reports it has no unsaved
        /// changes.
        /// </summary>
        private bool mNameChanged = false;
        protected IUIServices mUIServices;
        protected bool mUpdateAborted;
        #endregion

        #region Constructors
        public VMDataAnalysis(DataAnalysis analysis, VMDataAnalysisMain mainView, IUIServices uiServices)
        {
            this.Model = analysis;
            this.MainView = mainView;
            this.mUIServices = uiServices;

            // A change in the model's update flag re-checks at once whether an update should
            // start.
            Model.UpdateRequiredChanged += EvaluatePerformUpdate;
            Model.HasUnsavedChangesChanged += c =>
            {
                NotifyPropertyChanged("HasUnsavedChanges");

                // A save that clears the unsaved state also clears the rename flag, so the
                // following Save reuses the stored path.
                if (!Model.HasUnsavedChanges)
                {
                    mNameChanged = false;
                }
            };
        }

        /// <summary>
        /// Called by the parent whenever this becomes the active analysis view or the parent view becomes active or inactive.
        /// </summary>
        public virtual void OnActiveViewChanged()
        {
            // Becoming or ceasing to be the active view re-tests the update conditions, so an
            // update deferred while hidden starts when the analysis is shown.
            EvaluatePerformUpdate();
        }

        #endregion

        #region Methods (public)

        public abstract void Dispose();

        /// <summary>
        /// Conditionally closes the analysis, prompting save changes if needed.
        /// </summary>
        /// <returns>True if closed</returns>
        public bool CloseAnalysisInteractive()
        {
            // The analysis is removed from the handler only after the prompt is answered No, or
            // Yes with a successful save; Cancel or a failed save leaves it open.
            if (CheckSaveChanges())
            {
                DataAnalysisHandler.Instance.CloseRemoveAnalysis(Model);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Adds the frames to the analysis, checking for frames with no segmentation added.
        /// </summary>
        /// <param name="frames"></param>
        public virtual void AddFrames(IEnumerable<VMFrame> frames)
        {
            // Any frame whose model has no segmentation triggers one warning for the whole batch.
            if (frames.Select(f => f.Model).Any(f => !f.HasSegmentation))
            {
                mUIServices.MessageBoxes.Show("Identify cells first", "One or more frames are missing cell identification settings. You will need to use the Identify cells tab to apply settings before adding the frames to an analysis.", null, MessageIcon.Exclamation);
            }

            // The view models are unwrapped so the model receives its own frame objects.
            Model.AddFrames(frames.Select(f => f.Model));
        }

        #endregion

        #region Commands

        /// <summary>
        /// Returns the command for updating the analysis.
        /// </summary>
        public RelayCommand UpdateCommand
        {
            get
            {
                // Each read builds a new command; it can run only while the model reports an
                // update is required, and it starts UpdateAsync without checking IsActiveView.
                return
                    new RelayCommand
                    (
                        async p => await UpdateAsync(),
                        p => Model.UpdateRequired,
                        "Update",
                        Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.Refresh),
                        tooltip: "Update analysis"
                    );
            }
        }

        public RelayCommand SaveCommand
        {
            get
            {
                return
                    new RelayCommand
                    (
                        p =>
                        {
                            // Save without forcing the dialog: the known file is overwritten
                            // unless there is none or the name changed.
                            Save();
                        },
                        P => true,
                        "Save",
                        Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.ContentSave),
                        tooltip: "Save current analysis"
                    );
            }
        }

        public RelayCommand SaveAsCommand
        {
            get
            {
                return
                    new RelayCommand
                    (
                        p =>
                        {
                            // Forces the save dialog even when a file path is already known.
                            Save(true);
                        },
                        P => true,
                        "Save as...",
                        Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.ContentSave),
                        tooltip: "Save current analysis to a file"
                    );
            }
        }

        public RelayCommand CloseCommand
        {
            get
            {
                return
                    new RelayCommand
                    (
                        p =>
                        {
                            // The boolean result is dropped; a cancelled prompt simply leaves the
                            // analysis open.
                            CloseAnalysisInteractive();
                        },
                        null,
                        "Close",
                        Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.Close),
                        tooltip: "Closes current analysis"
                    );
            }
        }

        public ICommand ChangeNameCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    // Starts the prompt pre-filled with the current name.
                    var iw = new SimpleStringInputWindow(Name);
                    // The window is shown non-modally, so the rename is applied from its Closed
                    // event rather than after Show returns; a cancelled window leaves the name
                    // unchanged.
                    iw.Closed += (s, e) =>
                    {
                        if (!iw.Cancelled)
                        {
                            Name = iw.Text;
                        }
                    };
                    iw.Show();
                });
            }
        }

        #endregion

        #region Methods (protected/private)
        /// <summary>
        /// Determines if an update should be performed, and starts performing such an update if needed.
        /// </summary>
        protected virtual void EvaluatePerformUpdate()
        {
            // All three conditions must hold; for example, a hidden analysis with UpdateRequired
            // true waits until OnActiveViewChanged runs again while it is selected and its view is
            // active.
            if (IsActiveView && Model.UpdateRequired && !UpdateAborted)
            {
                UpdateAsync();
            }
        }

        protected abstract Task UpdateAsync();

        /// <summary>
        /// Saves the current analysis, if the file is not known or name has changed prompts to choose a file.
        /// </summary>
        /// <param name="saveAs">Override save location / file check.</param>
        /// <returns></returns>
        protected virtual bool Save(bool saveAs = false)
        {
            bool result = false;
            string filePath = null;
            // The handler's stored path for this model decides between overwriting and prompting.
            filePath = DataAnalysisHandler.Instance.GetFilePath(Model);
            // No stored path, an empty path, or a rename since the last save turns a plain save
            // into a save-as with no preset path, so the dialog offers the name rather than the
            // old file.
            if (filePath == null || filePath.Length == 0 || mNameChanged)
            {
                saveAs = true;
                filePath = null;
            }
            if (saveAs)
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.AddExtension = true;
                sfd.FilterIndex = 1;
                // Uses the subclass's filter when the main view supplies one, otherwise the
                // all-files filter.
                sfd.Filter = MainView?.FileNameFilter() ?? "All files (*.*)|*.*";
                // Reached only for an explicit save-as with a known path and no rename; the dialog
                // then opens in that file's folder with its file name.
                if (filePath != null && filePath.Length > 0)
                {
                    sfd.InitialDirectory = System.IO.Path.GetDirectoryName(filePath);
                    sfd.FileName = System.IO.Path.GetFileName(filePath);
                }
                else
                {
                    // Builds a default file name from the analysis name, or a fixed fallback when
                    // the name is null or empty, replacing every character the platform forbids in
                    // file names with an underscore; for example a/b:c becomes a_b_c on Windows.
                    string safeName = Name != null && Name.Length > 0 ? Name : "AppSuite Analysis";
                    foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                    {
                        safeName = safeName.Replace(c, '_');
                    }
                    sfd.FileName = safeName;
                }
                sfd.ValidateNames = true;
                // Cancelling clears the path, so nothing is written and false is returned.
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    filePath = sfd.FileName;
                    // The chosen file name without its extension becomes the analysis name, which
                    // also sets the rename flag if it differs.
                    Name = System.IO.Path.GetFileNameWithoutExtension(filePath);
                }
                else
                {
                    filePath = null;
                }
            }
            // Only a path kept from the known file or returned by the dialog reaches the handler.
            if (filePath != null && filePath.Length > 0)
            {
                string message = "";
                // A save-as hands the path to the handler; a plain save lets the handler use the
                // path it already holds for the model.
                if (saveAs)
                {
                    result = DataAnalysisHandler.Instance.SaveAnalysisAs(Model, filePath, ref message);
                }
                else
                {
                    result = DataAnalysisHandler.Instance.SaveAnalysis(Model, ref message);
                }
                // The handler's message is appended after a blank line; false is still returned so
                // callers such as CheckSaveChanges can stop.
                if (!result)
                {
                    mUIServices.MessageBoxes.Show("Error", "An error occurred during save." + Environment.NewLine + Environment.NewLine + message, null, MessageIcon.Error);
                }
            }
            return result;
        }
        /// <summary>
        /// Checks with the user if there are unsaved changes, prompting to save.
        /// </summary>
        /// <returns>True if close can proceed, false if close should be cancelled.</returns>
        protected virtual bool CheckSaveChanges()
        {
            // Nothing is asked when there are no unsaved changes or the update was aborted; both
            // cases allow the close.
            if (HasUnsavedChanges && !UpdateAborted)
            {
                // The analysis is brought to the front and selected so the user can see which one
                // the question refers to; selecting it also re-runs EvaluatePerformUpdate on every
                // analysis.
                MainView.ShowView();
                MainView.SelectedAnalysis = this;
                string otherName = null;
                // The stored file name is shown only when no rename is pending, since a renamed
                // analysis is saved through the dialog to a newly chosen file.
                if (!mNameChanged)
                {
                    string viewPath = DataAnalysisHandler.Instance.GetFilePath(Model);
                    if (viewPath != null)
                    {
                        otherName = System.IO.Path.GetFileName(viewPath);
                    }
                }
                string caption = Name != null && Name.Length > 0 ? Name : "Current analysis";
                // For example, the name Run1 with a stored path ending in old.ana gives Save
                // changes to Run1 (old.ana)?; an empty name uses Current analysis instead.
                string message = "Save changes to " + caption + (otherName != null ? " (" + otherName + ")" : "") + "?";
                // Cancel is the default answer; No returns true without saving, and Yes allows the
                // close only if Save succeeds, so cancelling the save dialog keeps the analysis
                // open.
                MessageResult result = mUIServices.MessageBoxes.Show(caption + " changed", message, null, MessageIcon.Question, MessageOptions.YesNoCancel, MessageResult.Cancel);
                if (result == MessageResult.Cancel)
                {
                    return false;
                }
                if (result == MessageResult.Yes)
                {
                    if (!Save())
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Wraps a DataAnalysisFrame for display in an analysis, forwarding its Color and Included
    /// changes as notifications and offering commands that apply a color or inclusion value to a
    /// multi-selection.
    /// </summary>
    public class VMDataAnalysisFrame : VMFrame
    {
        private DataAnalysisFrame mAnalysisFrame;
        private List<VMCell> mCells = new List<VMCell>();

        public DataAnalysisFrame AnalysisFrame
        {
            get;
        }
        /// <summary>
        /// Hides the base Cells member with its own list; code that reaches this object through a
        /// VMFrame reference sees the base member instead.
        /// </summary>
        public new List<VMCell> Cells { get { return mCells; } set { SetProperty(ref mCells, value); } }

        /// <summary>
        /// Last Included value reported by the wrapped frame; starts true and is the value
        /// SelectMultipleFrame copies to the selected frames.
        /// </summary>
        private bool mDefaultIncluded;

        #region Constructors/Destructors
        public VMDataAnalysisFrame(DataAnalysisFrame analysisFrame)
            : base(analysisFrame.Frame)
        {
            // Both the property and the field refer to the same frame object.
            AnalysisFrame = mAnalysisFrame = analysisFrame;
            mAnalysisFrame.PropertyChanged += mAnalysisFrame_PropertyChanged;
            mDefaultIncluded = true;
        }

        /// <summary>
        /// Declared with new rather than override, so it runs only when called through a
        /// VMDataAnalysisFrame reference; it detaches the handler added in the constructor.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            mAnalysisFrame.PropertyChanged -= mAnalysisFrame_PropertyChanged;
        }
        #endregion

        #region Event Handlers
        private void mAnalysisFrame_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A color change also invalidates ColorBrush, which is built from Color on each read.
            if (e.PropertyName == "Color")
            {
                NotifyPropertyChanged("Color");
                NotifyPropertyChanged("ColorBrush");
            }
            else if (e.PropertyName == "Included")
            {
                // The new inclusion value is remembered so a later SelectMultipleFrame can apply
                // it to other frames.
                DataAnalysisFrame frame = sender as DataAnalysisFrame;
                if ( frame != null )
                {
                    mDefaultIncluded = frame.Included;
                }
                NotifyPropertyChanged("Included");
            }
        }
        #endregion

        #region Public Properties
        public bool Included
        {
            get { return mAnalysisFrame.Included; }
            set
            {
                // The setter writes to the model and notifies directly; if the model raises its
                // own PropertyChanged, the handler above also records the value in
                // mDefaultIncluded.
                mAnalysisFrame.Included = value;
                NotifyPropertyChanged("Included");
            }
        }
        public System.Windows.Media.Color Color
        {
            get { return mAnalysisFrame.Color; }
            set
            {
                mAnalysisFrame.Color = value;
                NotifyPropertyChanged("Color");
                NotifyPropertyChanged("ColorBrush");
            }
        }
        public System.Windows.Media.Brush ColorBrush
        {
            // A new brush is created from the current color on every read.
            get { return new System.Windows.Media.SolidColorBrush(Color); }
        }

        #endregion

        #region Commands
        public ICommand ChooseColorCommand
        {
            get { return new RelayCommand(ChangeMultipleFrameColor); }
        }

        /// <summary>
        /// Opens a modal color picker starting at this frame's color; a chosen color is applied to
        /// this frame in the Closed handler and then to each frame in the selection passed as
        /// parameter, while closing without a color returns before the selection is touched.
        /// </summary>
        public void ChangeMultipleFrameColor(object parameter)
        {
            Framework.ColorPicker winPalette = new Framework.ColorPicker(Color);
            winPalette.Closed += delegate
            {
                if ( winPalette.Color.HasValue )
                {
                    Color = winPalette.Color.Value;
                }
            };

            winPalette.ShowDialog();

            if ( !winPalette.Color.HasValue )
            {
                return;
            }

            // The parameter is taken as the list's selected items, each cast to
            // VMDataAnalysisFrame.
            IList<object> selectedItems = parameter as IList<object>;

            // The selection is copied into a new list first, so iteration does not run over the
            // live selection collection while frames change.
            foreach ( VMDataAnalysisFrame frame in new List<VMDataAnalysisFrame>(selectedItems.Cast<VMDataAnalysisFrame>()))
            {
                frame.Color = winPalette.Color.Value;
            }
        }

        public ICommand SelectFrameCommand
        {
            get { return new RelayCommand(SelectMultipleFrame); }
        }
        /// <summary>
        /// Sets Included on every selected frame to this frame's last known inclusion value,
        /// spreading the clicked frame's state over the selection.
        /// </summary>
        public void SelectMultipleFrame(object parameter)
        {
            IList<object> selectedItems = parameter as IList<object>;

            foreach (VMDataAnalysisFrame frame in new List<VMDataAnalysisFrame>(selectedItems.Cast<VMDataAnalysisFrame>()))
            {
                frame.Included = mDefaultIncluded;
            }
        }

        #endregion
    }

    /// <summary>
    /// Abstract main view holding the analyses of one kind; subclasses decide which handler
    /// analyses belong here, build their view models, create new analyses and may supply a file
    /// filter.
    /// </summary>
    public abstract class VMDataAnalysisMain : VMHstudioMainView
    {
        #region Events/Handlers

        #endregion

        #region Data Properties
        /// <summary>
        /// Kept in step with the handler by HandleAnalysesListChanged rather than edited by
        /// callers.
        /// </summary>
        public ObservableCollection<VMDataAnalysis> Analyses
        {
            get { return mAnalyses; }
        }
        public bool HasAnalyses
        {
            get { return mAnalyses.Count > 0; }
        }

        public VMDataAnalysis SelectedAnalysis
        {
            get
            {
                return mSelectedAnalysis;
            }
            set
            {
                // Only a real change of selection continues; every analysis then re-evaluates its
                // update, since IsActiveView depends on which one is selected.
                if ( SetProperty(ref mSelectedAnalysis, value) )
                {
                    mAnalyses.ForEach(a => a.OnActiveViewChanged());
                    NotifyPropertyChanged("SelectedAnalysisAvailable");
                }
            }
        }
        public bool SelectedAnalysisAvailable { get { return SelectedAnalysis != null; } }
        protected int mAnalysisCounter = 0;
        protected SegmentationStore mSegmentationStore;
        /// <summary>
        /// Static, so shared by the main views of every subclass; it starts with the all-files
        /// filter and gains each subclass's own filter at the front.
        /// </summary>
        protected static List<string> mFileNameFilters;

        #endregion

        #region Private/Protected Members
        protected ObservableCollection<VMDataAnalysis> mAnalyses = new ObservableCollection<VMDataAnalysis>();
        protected VMDataAnalysis mSelectedAnalysis = null;
        #endregion

        #region Constructors
        static VMDataAnalysisMain()
        {
            mFileNameFilters = new List<string>();
            mFileNameFilters.Add("All files (*.*)|*.*");
        }

        public VMDataAnalysisMain(VMHstudio mainView, SegmentationStore segmentationStore, IWorkspace workspace, IUIServices uiServices)
            : base(mainView, workspace, uiServices)
        {
            mSegmentationStore = segmentationStore;

            // Subscribes to the handler so Analyses follows its additions and removals; the
            // subscription is removed in OnViewClosingInternal once every analysis has closed.
            DataAnalysisHandler.Instance.AnalysesListChanged += HandleAnalysesListChanged;

            // Calls the virtual FileNameFilter from the base constructor, so a subclass override
            // runs before the subclass constructor body has run.
            string filter = FileNameFilter();
            // A filter is added only once, at index 0; for example, subclasses with filters A then
            // B give the list B, A, all files.
            if (filter != null && !mFileNameFilters.Contains(filter))
            {
                mFileNameFilters.Insert(0, filter);
            }
        }

        #endregion

        public void AddFrames(IEnumerable<VMFrame> frames)
        {
            // With no selection the frames are not added anywhere.
            if (SelectedAnalysis != null)
            {
                SelectedAnalysis.AddFrames(frames);
            }
        }

        #region Commands
        public RelayCommand NewAnalysisCommand
        {
            get
            {
                return
                    new RelayCommand
                    (
                        p =>
                        {
                            NewAnalysis();
                        },
                        P => true,
                        "New analysis",
                        Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.PlusThick),
                        System.Windows.Media.Brushes.DarkGreen,
                        "Creates a new empty analysis"
                    );
            }
        }

        public RelayCommand OpenAnalysisCommand
        {
            get
            {
                return
                    new RelayCommand
                    (
                        p =>
                        {
                            OpenAnalysis();
                        },
                        P => true,
                        "Open...",
                        Icons.Icon(MahApps.Metro.IconPacks.PackIconFontAwesomeKind.FolderOpen),
                        "Open an analysis from file"
                    );
            }
        }

        public ICommand AddSelectedFramesCommand
        {
            get
            {
                // Enabled only when there are selected frames and a selected analysis that is
                // neither aborted nor busy.
                return new RelayCommand
                    (
                        p => AddFrames(this.Workspace.SelectedFrames),
                        p => this.Workspace.SelectedFrames.Count > 0 && SelectedAnalysis != null && !SelectedAnalysis.UpdateAborted && !SelectedAnalysis.IsBusy
                    );
            }
        }

        public ICommand AddCheckedFramesCommand
        {
            get
            {
                // Same conditions as for selected frames, using the workspace's checked frames.
                return new RelayCommand
                    (
                        p => AddFrames(this.Workspace.CheckedFrames),
                        p => this.Workspace.HasCheckedFrames && SelectedAnalysis != null && !SelectedAnalysis.UpdateAborted && !SelectedAnalysis.IsBusy
                    );
            }
        }

        public ICommand AddAllFramesCommand
        {
            get
            {
                // Same conditions again, using every frame in the workspace.
                return new RelayCommand
                    (
                        p => AddFrames(this.Workspace.Frames),
                        p => this.Workspace.HasFrames && SelectedAnalysis != null && !SelectedAnalysis.UpdateAborted && !SelectedAnalysis.IsBusy
                    );
            }
        }

        #endregion

        #region Methods (public)
        /// <summary>
        /// Null adds no extra filter; an override can return a dialog filter entry in
        /// Description|pattern form.
        /// </summary>
        public virtual string FileNameFilter()
        {
            return null;
        }
        #endregion

        #region Methods (protected/private)
        protected abstract void NewAnalysis();

        /// <summary>
        /// Presents an interactive dialog for opening a saved analysis.
        /// </summary>
        protected virtual async void OpenAnalysis()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.AddExtension = true;

            // Joins the shared list into one filter string and picks this view's entry; the loop
            // starts at 1 because entry 0 is already in the string, and FilterIndex is 1-based,
            // hence i + 1. With list B, A, all files, a view whose filter is A gets index 2, while
            // a view whose filter is B matches nothing from 1 on and falls back to index 1, which
            // is B.
            string extensionFilter = FileNameFilter();
            string filter = mFileNameFilters.First();
            int defaultFilterIndex = -1;
            for (int i = 1; i < mFileNameFilters.Count; i++)
            {
                filter += "|" + mFileNameFilters[i];
                if (mFileNameFilters[i] == extensionFilter)
                {
                    defaultFilterIndex = i + 1;
                }
            }
            if (defaultFilterIndex <= 0)
            {
                defaultFilterIndex = 1;
            }

            ofd.Filter = filter;
            ofd.FilterIndex = defaultFilterIndex;

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                DataAnalysis analysis;
                string message = "";
                // A non-null result means the handler already holds an analysis for this file, so
                // no new load is done.
                analysis = DataAnalysisHandler.Instance.GetAnalysis(ofd.FileName);
                if (analysis != null)
                {
                    // Its view model, when present, is selected; a revert is offered only if it
                    // has unsaved changes.
                    var av = mAnalyses.FirstOrDefault((a) => a.Model == analysis);
                    if (av != null)
                    {
                        SelectedAnalysis = av;
                        if (av.HasUnsavedChanges)
                        {
                            string fileName = System.IO.Path.GetFileName(ofd.FileName);
                            if (mUIServices.MessageBoxes.Show("Revert", fileName + " is already open and has been changed since last save. OK to open last saved version (ignore current changes)?",
                                null, MessageIcon.Question, MessageOptions.OKCancel, MessageResult.Cancel) == MessageResult.OK)
                            {
                                // The revert runs as a background job whose dialog stays open
                                // after completion because AutoClose is off; progress and
                                // cancellation come from the job.
                                var job = new Job("RevertAnalysis", true);

                                var dialog = this.mUIServices.JobDialogs.DialogFor(job);
                                dialog.AutoClose = false;
                                dialog.Show();
                                job.Task = Task.Run(
                                    () =>
                                    {
                                        var progress = new ProgressGenerator(job.ProgressReport);
                                        if (!DataAnalysisHandler.Instance.RevertAnalysis(analysis, ref message, job.Cancellation, progress.ObserveTo(100).NewTokenProgress()))
                                        {
                                            mUIServices.MessageBoxes.Show("Error", "Failed to load analysis from " + ofd.FileName + ".", message, MessageIcon.Error);
                                        }
                                    });
                                await job.Task;
                            }
                        }
                    }
                }
                else
                {
                    // The file records which image database it was made with; an empty id or the
                    // current database's id skips the checks below.
                    Guid dbId = DataAnalysis.GetDatabaseGuid(ofd.FileName);
                    if (dbId != Guid.Empty && dbId != this.Workspace.Database.GUID)
                    {
                        var dbs = RENRIVAN.ImageDatabase.DatabaseHandler.Instance.GetKnownDatabases();
                        var otherDb = dbs.FirstOrDefault(d => d.GUID == dbId);
                        // An unknown database still allows loading if the user confirms; OK is the
                        // default answer.
                        if ( otherDb == null)
                        {
                            if (mUIServices.MessageBoxes.Show("Database not found", "The image database used for the saved analysis cannot be found. Would you like to try to continue loading anyway?", 
                                null, MessageIcon.Question, MessageOptions.OKCancel, MessageResult.OK) != MessageResult.OK)
                            {
                                return;
                            }
                        }
                        else
                        {
                            // Switching is offered only when the selected workspace is a regular
                            // one that lists the database; otherwise loading goes on without
                            // asking.
                            var reg = this.Main.SelectedMainView.Workspace as VMRegularWorkspace;
                            if ( reg != null)
                            {
                                var vmDb = reg.Databases.FirstOrDefault(d => d.Model.GUID == otherDb.GUID);
                                if ( vmDb != null)
                                {
                                    if (mUIServices.MessageBoxes.Show("Change database", "The image database used for the saved analysis is different from the one currently selected. Would you like to change to the other database?",
                                        null, MessageIcon.Question, MessageOptions.OKCancel, MessageResult.OK) != MessageResult.OK)
                                    {
                                        return;
                                    }
                                    else
                                    {
                                        // A refused or failed switch stops the open.
                                        if ( !reg.SwitchDatabaseInteractive(vmDb))
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }


                    var job = new RENRIVAN.UIBase.Job<DataAnalysis>("OpenAnalysis", true);

                    var dialog = this.mUIServices.JobDialogs.DialogFor(job);
                    dialog.AutoClose = false;
                    dialog.Show();
                    try
                    {
                        // Captured on the calling thread before Task.Run, because inside the
                        // worker SynchronizationContext.Current would be the thread pool's rather
                        // than the caller's.
                        var context = System.Threading.SynchronizationContext.Current;
                        job.Task = System.Threading.Tasks.Task.Run(
                            () =>
                            {
                                var progress = new ProgressGenerator(job.ProgressReport);
                                // The handler writes message through ref; it is read after the
                                // await to explain a failure.
                                return DataAnalysisHandler.Instance.OpenAnalysis(ofd.FileName, mSegmentationStore, context, ref message, job.Cancellation, progress.ObserveTo(100).NewTokenProgress());
                            });
                        analysis = await job.Task;
                        // The result is registered with the handler, whose analyses
                        // HandleAnalysesListChanged mirrors into each main view.
                        DataAnalysisHandler.Instance.AddAnalysis(analysis);
                    }
                    catch (Exception ex)
                    {
                        dialog.Close();
                        Console.WriteLine("Unknown exception from analysis: " + ex.ToString());
                        mUIServices.MessageBoxes.Show("Error", "An unexpected error was encountered during analysis.", ex.ToString(), MessageIcon.Error);
                    }
                    finally
                    {
                        dialog.Close();
                    }
                    // A null analysis means the load failed; a non-blank message gets a final
                    // period if it lacks one.
                    if (analysis == null)
                    {
                        if (!String.IsNullOrWhiteSpace(message) && !message.EndsWith("."))
                        {
                            message += ".";
                        }

                        mUIServices.MessageBoxes.Show("Error", "Failed to load analysis from " + ofd.FileName + Environment.NewLine + Environment.NewLine + message, null, MessageIcon.Error);
                    }
                    else if (analysis.LoadWarningMessages.Any())
                    {
                        string warnings = String.Join(Environment.NewLine, analysis.LoadWarningMessages);
                        mUIServices.MessageBoxes.Show("Warning", warnings, null, MessageIcon.Question);
                    }
                }
            }
        }
        /// <summary>
        /// Tries to close each analysis in turn over a copy of the list, since closing can alter
        /// mAnalyses; the first refusal returns true and stops, leaving later analyses open while
        /// earlier ones are already closed, and only when all close is the handler subscription
        /// removed and false returned.
        /// </summary>
        protected override bool OnViewClosingInternal()
        {
            foreach (var av in mAnalyses.ToList())
            {
                if (!av.CloseAnalysisInteractive())
                {
                    return true;
                }
            }
            DataAnalysisHandler.Instance.AnalysesListChanged -= HandleAnalysesListChanged;
            return false;
        }

        protected override void OnViewActivation()
        {
            // Activation changes IsActiveView for the selected analysis, so each one re-checks
            // whether to update.
            mAnalyses.ForEach(a => a.OnActiveViewChanged());
        }

        /// <summary>
        /// Reconciles Analyses with the handler: view models whose model is no longer held, or no
        /// longer accepted by HandlesAnalysis, are disposed and removed, and accepted models
        /// without one get a new view model. For example, handler analyses A, B, C with views for A
        /// and D: D is disposed, views for B and C are added, and B becomes selected.
        /// </summary>
        private void HandleAnalysesListChanged(bool add)
        {
            List<DataAnalysis> relevantAnalyses = DataAnalysisHandler.Instance.Analyses.Where(a => HandlesAnalysis(a)).ToList();
            List<DataAnalysis> toAdd = relevantAnalyses.Where(a => mAnalyses.FirstOrDefault(aa => aa.Model == a) == null).ToList();
            foreach (var a in mAnalyses.ToList().Where(a => !relevantAnalyses.Contains(a.Model)))
            {
                a.Dispose();
                mAnalyses.Remove(a);
            }
            VMDataAnalysis selectAnalysis = null;
            foreach (var a in toAdd)
            {
                VMDataAnalysis avm = CreateViewModel(a);
                mAnalyses.Add(avm);
                if (selectAnalysis == null)
                {
                    selectAnalysis = avm;
                }
            }

            // A selection removed above is cleared before any new one is chosen, and the change
            // re-runs the update checks.
            if (SelectedAnalysis != null && !mAnalyses.Contains(SelectedAnalysis))
            {
                SelectedAnalysis = null;
            }
            // Only a newly added analysis takes the selection; after a pure removal the old
            // selection stays if it survived.
            if (selectAnalysis != null)
            {
                SelectedAnalysis = selectAnalysis;
            }

            NotifyPropertyChanged("HasAnalyses");
        }

        /// <summary>
        /// Decides which handler analyses this view shows.
        /// </summary>
        protected abstract bool HandlesAnalysis(DataAnalysis model);

        /// <summary>
        /// Builds the view model for an accepted analysis; called once for each model newly added
        /// to Analyses.
        /// </summary>
        protected abstract VMDataAnalysis CreateViewModel(DataAnalysis model);

        #endregion
    }
}
