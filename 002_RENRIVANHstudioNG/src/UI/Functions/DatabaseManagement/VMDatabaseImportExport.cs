/*
 * Drives a dialog that copies selected experiments from a source image database either into an
 * existing destination database (import) or into a new database folder (export). The mode is fixed
 * at construction: a destination database given by the caller means import, otherwise the user
 * supplies a destination path that is checked against the source. The source is either given by
 * the caller and wrapped afresh, or chosen by path, and opens asynchronously into a tree whose
 * checked experiments form the selection. OkToStart combines source availability, selection and
 * destination acceptance, and RunAsync dispatches to the import or export routine, each running on
 * a worker thread behind a cancellable job dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Handles the import/export operation involving a source db, destination db, and selections on source db
    /// </summary>
    public class VMDatabaseImportExport : VMView, IDisposable
    {
        #region State

        /// <summary>
        /// Set only by DestinationPathEntered, once a typed or browsed export path passes the
        /// check; import mode does not use it.
        /// </summary>
        private bool mDestinationAccepted;

        /// <summary>
        /// Cached by UpdateCheckedStatus from the experiments checked under the source in the tree.
        /// </summary>
        private bool mHasSelectedItems;

        private IUIServices mUIServices;
        
        #endregion
        
        #region Presented

        /// <summary>
        /// Export mode follows from the absence of a destination database.
        /// </summary>
        public bool IsExport => mDestinationDatabase == null;

        /// <summary>
        /// Seeded from the paths stored by DatabaseHandler; the browse commands put new folders at
        /// the top, skipping ones already present ignoring case.
        /// </summary>
        public ObservableCollection<string> RecentPaths { get; }

        private string mCheckedString;

        public string CheckedString
        {
            get => mCheckedString;
            set => SetProperty(ref mCheckedString, value);
        }

        /// <summary>
        /// Example: source up, two experiments checked and an accepted destination path give true;
        /// in import mode the destination database alone satisfies the last term.
        /// </summary>
        public bool OkToStart => mSourceDatabase is { IsUp: true } && mHasSelectedItems &&
                                 (mDestinationDatabase != null || mDestinationAccepted);

        #endregion

        #region Observables

        #region Source

        public bool FixedSource { get; private set; }

        private VMImageDB mSourceDatabase;
        public VMImageDB SourceDatabase => mSourceDatabase;

        private string mSourcePath;

        public string SourcePath
        {
            get => mSourcePath;
            set
            {
                // Blank values and the same path again are ignored, so re-picking the current
                // folder does not reopen the source.
                if (!string.IsNullOrWhiteSpace(value) && !value.Equals(mSourcePath, StringComparison.CurrentCultureIgnoreCase))
                {
                    mSourcePath = value;
                    NotifyPropertyChanged(nameof(SourcePath));
                    SourcePathEntered();
                }
            }
        }

        public VMDatabaseTree SourceBrowser { get; private set; }

        #endregion
        
        #region Destination

        public bool FixedDestination { get; private set; }

        private VMImageDB mDestinationDatabase;
        public VMImageDB DestinationDatabase => mDestinationDatabase;

        private string mDestinationPath;

        public string DestinationPath
        {
            get => mDestinationPath;
            set
            {
                // Blank values and a repeat of the current path ignoring case are ignored, so the
                // destination is not checked again for them.
                if (!string.IsNullOrWhiteSpace(value) && !value.Equals(mDestinationPath, StringComparison.OrdinalIgnoreCase))
                {
                    mDestinationPath = value;
                    NotifyPropertyChanged(nameof(DestinationPath));
                    DestinationPathEntered();
                }
            }
        }
        #endregion
        #endregion

        #region Commands

        public ICommand BrowseSourceCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    // The dialog starts at the current source path; a null result means it was
                    // cancelled.
                    var path = mUIServices.FolderDialogs.ShowDialog(null, SourcePath, this);
                    if (path != null)
                    {
                        if (!RecentPaths.Any(s => s.Equals(path, StringComparison.OrdinalIgnoreCase)))
                        {
                            RecentPaths.Insert(0, path);
                        }

                        // Assigning the path goes through the setter, which reopens the source
                        // when it differs.
                        SourcePath = path;
                    }
                });
            }
        }

        public ICommand BrowseDestinationCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    var path = mUIServices.FolderDialogs.ShowDialog(null, DestinationPath, this);
                    if (path != null)
                    {
                        if (!RecentPaths.Any(s => s.Equals(path, StringComparison.OrdinalIgnoreCase)))
                        {
                            RecentPaths.Insert(0, path);
                        }

                        // Assigning the path goes through the setter, which validates it as an
                        // export destination.
                        DestinationPath = path;
                    }
                });
            }
        }

        public ICommand StartCommand
        {
            get
            {
                // Enabled only while idle and while OkToStart holds.
                return new RelayCommand(
                    async p => await RunAsync(),
                    p => !IsBusy && OkToStart);
            }
        }

        #endregion
        
        #region Initialisation

        /// <summary>
        /// The given source is wrapped in a new VMImageDB over the same model, so Dispose closes
        /// and disposes this wrapper rather than the caller's. A given destination switches to
        /// import mode and fixes it.
        /// </summary>
        public VMDatabaseImportExport(VMImageDB source, VMImageDB destination, IUIServices uiServices, Guid? checkInitialExperiment = null)
        {
            mUIServices = uiServices;
            
            SourceBrowser = new VMDatabaseTree(mUIServices, this);
            SourceBrowser.CheckedStatusChanged += () => UpdateCheckedStatus();
            // Ongoing and unhandled experiments are hidden from the source tree.
            SourceBrowser.ShowOngoingExperiments = false;
            SourceBrowser.ShowUnhandledExperiments = false;

            if (source != null)
            {
                FixedSource = true;
                mSourceDatabase = new VMImageDB(source.Model);
                SourceBrowser.Databases.Add(mSourceDatabase);
                if (checkInitialExperiment.HasValue)
                {
                    // Registered before BeginOpen so the check is in place when
                    // OnSourceOpenCompleted expands the source node.
                    SourceBrowser.CheckExperimentOnDatabaseNodeExpanded(mSourceDatabase, checkInitialExperiment.Value);    
                }

                mSourceDatabase.BeginOpen(OnSourceOpenCompleted);
            }

            if (destination != null)
            {
                FixedDestination = true;
                // The destination wrapper is kept as passed and is neither closed nor disposed
                // here.
                mDestinationDatabase = destination;
            }

            // Until the source is up this leaves no selection and an empty count text.
            UpdateCheckedStatus();

            RecentPaths = new ObservableCollection<string>(DatabaseHandler.Instance.GetImportExportPaths());
        }

        #endregion
        
        #region IDisposable implementation

        /// <summary>
        /// Only the source wrapper owned by this dialog is closed; the destination is left to the
        /// caller.
        /// </summary>
        public void Dispose()
        {
            SourceBrowser.Dispose();
            if (mSourceDatabase != null)
            {
                mSourceDatabase.Close();
                mSourceDatabase.Dispose();   
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Replaces the previous source: the tree is emptied and the old wrapper closed and
        /// disposed before a new ImageDB at the path is wrapped and opened. The count is reset at
        /// once, since the new source is not up yet, and recomputed when opening completes.
        /// </summary>
        private void SourcePathEntered()
        {
            SourceBrowser.Databases.Clear();
            if (mSourceDatabase != null)
            {
                mSourceDatabase.Close();
                mSourceDatabase.Dispose();
            }

            mSourceDatabase = new VMImageDB(new ImageDB(mSourcePath));
            mSourceDatabase.BeginOpen(OnSourceOpenCompleted);
            SourceBrowser.Databases.Add(mSourceDatabase);
            UpdateCheckedStatus();
            NotifyPropertyChanged(nameof(SourceDatabase));
        }

        /// <summary>
        /// In export mode, checks the path against the source: overlap with the source or a
        /// non-directory is refused, a non-empty folder is accepted after a warning, and anything
        /// else is accepted. If the source is not up, the path stays unaccepted until it is entered
        /// again.
        /// </summary>
        private void DestinationPathEntered()
        {
            if (FixedDestination)
            {
                return;
            }

            mDestinationAccepted = false;
            if (mSourceDatabase is { IsUp: true })
            {
                // The operation is created only to call CheckDestination and is then discarded.
                var op = mSourceDatabase.Model.CreateExportOperation(mDestinationPath, null, null, null);
                var destinationError = op.CheckDestination();
                if (destinationError == ImageDB.ExportOperation.DestinationError.SameAsSource ||
                    destinationError == ImageDB.ExportOperation.DestinationError.CannotExportToSubdirectory ||
                    destinationError == ImageDB.ExportOperation.DestinationError.CannotExportToParentDirectory)
                {
                    mUIServices.MessageBoxes.Show("Invalid destination", "The selected destination is part of the source image database or parent of it. Please select a different destination.", null, MessageIcon.Warning, this);
                }
                else if (destinationError == ImageDB.ExportOperation.DestinationError.InvalidDestination)
                {
                    mUIServices.MessageBoxes.Show("Invalid destination", "The selected destination is not a directory. Please select a different destination.", null, MessageIcon.Warning, this);
                }
                else if (destinationError == ImageDB.ExportOperation.DestinationError.NotEmpty)
                {
                    mUIServices.MessageBoxes.Show("Destination not empty", "Warning: The destination directory is not empty. Any previous database will be overwritten during export.", null, MessageIcon.Unknown, this);
                    mDestinationAccepted = true;
                }
                else
                {
                    mDestinationAccepted = true;
                }
            }

            if (mDestinationAccepted)
            {
                // Accepted destinations are saved to the shared recent-path store.
                DatabaseHandler.Instance.AddImportExportPath(mDestinationPath);
            }

            NotifyPropertyChanged(nameof(OkToStart));
        }

        /// <summary>
        /// Called when opening the source finishes; on failure nothing changes, so the selection
        /// stays empty and start stays disabled.
        /// </summary>
        private void OnSourceOpenCompleted(VMImageDB db, bool up)
        {
            if (up)
            {
                DatabaseHandler.Instance.AddImportExportPath(mSourcePath);
                // Expanding the node lets a pending initial experiment check from the constructor
                // take effect before the count is recomputed.
                SourceBrowser.SetDatabaseNodeExpanded(mSourceDatabase, true);
                UpdateCheckedStatus();
            }
        }

        private void UpdateCheckedStatus()
        {
            if (mSourceDatabase is { IsUp: true })
            {
                // Example: three checked experiments give the text "3 experiment(s) selected.".
                SourceBrowser.GetCheckedItems(mSourceDatabase, out var list);
                mHasSelectedItems = list.Any();
                if (mHasSelectedItems)
                {
                    CheckedString = list.Count.ToString() + " experiment(s) selected.";
                }
                else
                {
                    CheckedString = $"Please select experiments to {(IsExport ? "export" : "import")}";
                }
            }
            else
            {
                mHasSelectedItems = false;
                CheckedString = "";
            }
        }

        /// <summary>
        /// Reads the checked experiments afresh and returns when there are none. A destination
        /// database always selects import; export additionally needs an accepted destination path.
        /// IsBusy is cleared in finally even if a routine throws.
        /// </summary>
        private async Task RunAsync()
        {
            if (IsBusy){ return; }
            SourceBrowser.GetCheckedItems(mSourceDatabase, out var sourceExperiments);
            if (!sourceExperiments.Any())
            {
                return;
            }

            try
            {
                IsBusy = true;
                if (mDestinationDatabase != null && mSourceDatabase is { IsUp: true } && mHasSelectedItems)
                {
                    await DoImportAsync(sourceExperiments);
                    return;
                }

                if (mSourceDatabase is { IsUp: true } && mHasSelectedItems && mDestinationAccepted)
                {
                    await DoExportAsync(sourceExperiments);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Waits until the job dialog is shown, then creates listers for both databases and copies
        /// on the thread pool with the job's cancellation and progress. Success closes the view;
        /// cancellation shows a warning and other failures are logged and reported, leaving the
        /// view open.
        /// </summary>
        private async Task DoImportAsync(List<Guid> sourceExperiments)
        {
            var job = new Job("Importing", true);
            try
            {
                await mUIServices.JobDialogs.DialogFor(job, this).Show().WhenShown();
                var sourceDbAccessor = ModelDatabaseLister.ListerForDatabase(SourceDatabase.Model);
                var targetDbAccessor = ModelDatabaseLister.ListerForDatabase(DestinationDatabase.Model);
                job.Task = Task.Run(() =>
                {
                    sourceDbAccessor.ExportToExistingDatabase(sourceExperiments, targetDbAccessor, job.Cancellation, job.ProgressReport);
                });
                await job.Task;
                mUIServices.MessageBoxes.Show("Finished", "The import has finished successfully.", null, this);
                CloseView();
            }
            catch (OperationCanceledException ex)
            {
                mUIServices.MessageBoxes.Show("Cancelled", "The import was cancelled.", null, MessageIcon.Warning, this);
            }
            catch (Exception ex)
            {
                App.LogException(ex);
                mUIServices.MessageBoxes.Show("Error", "An error occurred during import.", ex.Message, MessageIcon.Error, this);
            }
        }

        /// <summary>
        /// The destination is checked again at start: a non-empty folder now needs an explicit Yes,
        /// and overlap with the source aborts with a warning. The export then runs like the import,
        /// writing a new database at the path.
        /// </summary>
        private async Task DoExportAsync(List<Guid> sourceExperiments)
        {
            var op = mSourceDatabase.Model.CreateExportOperation(mDestinationPath, null, null, null);
            var destinationError = op.CheckDestination();
            if (destinationError == ImageDB.ExportOperation.DestinationError.NotEmpty)
            {
                var result = mUIServices.MessageBoxes.Show("Destination not empty", "Warning: The destination directory is not empty. Any previous database will be overwritten during export. OK to proceed anyway?", null, MessageIcon.Unknown, MessageOptions.YesNo, MessageResult.No, this);
                if (result != MessageResult.Yes)
                {
                    return;
                }
            }
            else if (destinationError == ImageDB.ExportOperation.DestinationError.SameAsSource ||
                     destinationError == ImageDB.ExportOperation.DestinationError.CannotExportToSubdirectory ||
                     destinationError == ImageDB.ExportOperation.DestinationError.CannotExportToParentDirectory)
            {
                mUIServices.MessageBoxes.Show("Invalid destination", "The selected destination is part of the source image database or parent of it. Please select a different destination.", null, MessageIcon.Warning, this);
                return;
            }

            var job = new Job("Exporting", true);
            try
            {
                await mUIServices.JobDialogs.DialogFor(job, this).Show().WhenShown();
                var dbAccessor = ModelDatabaseLister.ListerForDatabase(SourceDatabase.Model);
                job.Task = Task.Run(() =>
                {
                    dbAccessor.ExportToNewDatabase(sourceExperiments, mDestinationPath, job.Cancellation, job.ProgressReport);
                });
                await job.Task;
                mUIServices.MessageBoxes.Show("Finished", "The export has finished successfully.", null, this);
                CloseView();
            }
            catch (OperationCanceledException ex)
            {
                mUIServices.MessageBoxes.Show("Cancelled", "The export was cancelled.", null, MessageIcon.Warning, this);
            }
            catch (Exception ex)
            {
                App.LogException(ex);
                mUIServices.MessageBoxes.Show("Error", "An error occurred during export.", ex.Message, MessageIcon.Error, this);
            }

        }

        #endregion
    }
}
