/*
 * Lets the user pick a new folder for an image database and moves the database there. The chosen
 * Location is checked through a move operation created from the database: same, nested, unusable
 * or non-empty and inaccessible locations are rejected with a message, and a known size adds a
 * free-space check that the user may override. After confirmation the move runs on a worker thread
 * behind a job dialog. The outcome message depends on whether the operation reports success, even
 * when cancellation or an exception ended the wait.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using MessageBoxResult = System.Windows.MessageBoxResult;
using RelayCommand = RENRIVAN.WPFElements.RelayCommand;


namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// The view closes itself after a successful or cancelled move but stays open after an error,
    /// so another location can be tried.
    /// </summary>
    public class VMMoveDatabase : VMView
    {
        #region State

        private ImageDB mImageDB;

        /// <summary>
        /// Database size in megabytes as given by the caller; zero or less skips the free-space
        /// check.
        /// </summary>
        private int mSizeMB;

        private IUIServices mUIServices;

        /// <summary>
        /// Starts at the database's current root, which keeps MoveCommand disabled until a
        /// different folder is chosen.
        /// </summary>
        private string mLocation;
        public string Location
        {
            get => mLocation;
            set
            {
                mLocation = value;
                NotifyPropertyChanged(nameof(Location));
            }
        }

        #endregion
        
        #region Commands

        public ICommand BrowseCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    var path = mUIServices.FolderDialogs.ShowDialog(null, Location, this);
                    if (path != null)
                    {
                        Location = path;
                    }
                });
            }
        }

        public ICommand MoveCommand
        {
            get
            {
                // Disabled while busy, with no location, or when the location equals the current
                // root ignoring case under current-culture rules.
                return new RelayCommand(
                    async p => await MoveInteractiveAsync(), 
                    p => !IsBusy && Location != null && !Location.Equals(mImageDB.RootPath, StringComparison.CurrentCultureIgnoreCase));
            }
        }
        
        #endregion

        #region Initialisation

        public VMMoveDatabase(ImageDB db, int sizeMB, IUIServices uiServices)
        {
            mImageDB = db;
            mSizeMB = sizeMB;
            mLocation = db.RootPath;
            mUIServices = uiServices;
        }

        #endregion

        #region Working methods

        private async Task MoveInteractiveAsync()
        {
            if (IsBusy) { return; }
            // A new operation is created per attempt, so each run checks the Location current at
            // that moment.
            var op = mImageDB.CreateMoveOperation(Location);
            var destinationError = op.CheckDestination();
            if (destinationError == ImageDB.MoveOperation.DestinationError.SameAsCurrent)
            {
                mUIServices.MessageBoxes.Show("Invalid location", "The selected location is same as current. Please select a different location.", null, MessageIcon.Warning, this);
                return;
            }

            if (destinationError == ImageDB.MoveOperation.DestinationError.ChildOfCurrent)
            {
                mUIServices.MessageBoxes.Show("Invalid location", "The selected location is a child folder of current location. Please select a different location.", null, MessageIcon.Warning, this);
                return;
            }

            if (destinationError == ImageDB.MoveOperation.DestinationError.NotFileLocation || destinationError == ImageDB.MoveOperation.DestinationError.NotEmpty)
            {
                mUIServices.MessageBoxes.Show("Invalid location", "The selected location must be an empty folder. Please create and select an empty folder.", null, MessageIcon.Warning, this);
                return;
            }

            if (destinationError == ImageDB.MoveOperation.DestinationError.DriveNotAccessible)
            {
                mUIServices.MessageBoxes.Show("Drive not accessible", "The selected location is on a drive that is not accessible. Please select a different location.", null, MessageIcon.Warning, this);
                return;
            }

            // Example: with mSizeMB 500 and CheckSpaceAvailable(500) false the user is asked; any
            // answer other than the Proceed button stops here.
            if (mSizeMB > 0 && !op.CheckSpaceAvailable(mSizeMB))
            {
                var result = mUIServices.MessageBoxes.Show("Insufficient space", "It appears there is insufficient space to move the database. Proceed anyway?", null, MessageIcon.Unknown, "Proceed", null, "Cancel", "Cancel", this);
                if (result != "Proceed")
                {
                    return;
                }
            }

            var shallProceed = mUIServices.MessageBoxes.Show("Move database", $"The image database will be moved to {Location}. This operation may take a long time. Are you ready to proceed?", null, MessageIcon.Question, MessageOptions.OkCancel, MessageResult.Ok, this);
            // Only an explicit Cancel stops here; any other result continues.
            if (shallProceed == MessageResult.Cancel)
            {
                return;
            }
            
            var job = new Job("Move database", false);
            // The worker starts immediately; the dialog reports progress and offers cancellation
            // through job.Cancellation.
            job.Task = Task.Run(() => op.Perform(job.Cancellation, job.ProgressReport));
            mUIServices.JobDialogs.DialogFor(job, this).Show();
            try
            {
                IsBusy = true;
                await job.Task;
                mUIServices.MessageBoxes.Show("Database moved", "The database has been successfully moved.", null, MessageIcon.Ok, this);
                CloseView();
                return;
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation after the operation already reports success shows no message; the
                // view closes either way.
                if (!op.Success)
                {
                    mUIServices.MessageBoxes.Show("Database not moved", "The procedure was cancelled.", null, MessageIcon.Warning, this);
                }

                CloseView();
                return;
            }
            catch (Exception ex)
            {
                App.LogException(ex);
                // op.Success tells a move that completed yet raised an error apart from one that
                // did not complete.
                var title = op.Success ? "The database was moved, with errors." : "The database could not be moved.";
                mUIServices.MessageBoxes.Show("Error", title, ex.Message, MessageIcon.Error, this);
                // The view stays open after an error.
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion
    }
}
