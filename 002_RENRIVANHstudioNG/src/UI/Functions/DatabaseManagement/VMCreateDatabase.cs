/*
 * Collects a name and a location for a new image database and creates the database as a background
 * job. Name and Location both raise a change of Path. Path combines them and is null while either
 * is blank, and CreateCommand stays disabled until Path is set and no creation runs.
 * CreateInteractiveAsync checks the name and the target folder, then creates the folder and the
 * database and opens it inside the job while a progress dialog shows. On success Database is set
 * and the view closes; on any failure an error is shown and Database is not set.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Creates a new image database in a folder named after the database. Database is set once
    /// the database was created and is online; the caller adds it to the database list.
    /// </summary>
    public class VMCreateDatabase : VMView
    {
        private IUIServices mUIServices;

        public ImageDB Database { get; private set; }

        string mName = "Image database";
        public string Name
        {
            get => mName;
            set { if (SetProperty(ref mName, value)) NotifyPropertyChanged(nameof(Path)); }
        }

        string mLocation;
        public string Location
        {
            get => mLocation;
            set { if (SetProperty(ref mLocation, value)) NotifyPropertyChanged(nameof(Path)); }
        }

        /// <summary>
        /// The database's root folder, the location with the name as folder name.
        /// </summary>
        public string Path => string.IsNullOrWhiteSpace(Location) || string.IsNullOrWhiteSpace(Name) ? null : System.IO.Path.Combine(Location, Name.Trim());

        public ICommand BrowseCommand => new RelayCommand(p =>
        {
            var path = mUIServices.FolderDialogs.ShowDialog("Select a location for the database", Location, this);
            if (path != null)
            {
                Location = path;
            }
        });

        public ICommand CreateCommand => new RelayCommand(async p => await CreateInteractiveAsync(), p => !IsBusy && Path != null);

        public VMCreateDatabase(IUIServices uiServices)
        {
            mUIServices = uiServices;
            ViewTitle = "Create new database";
            // The user's Documents folder, so with the default name Path is non-null from the
            // start, e.g. Documents\Image database.
            mLocation = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        private async Task CreateInteractiveAsync()
        {
            if (IsBusy)
            {
                return;
            }
            // The trimmed name is checked, the same form Path uses. A name containing a character
            // that is invalid in file names is rejected before any folder is touched.
            if (Name.Trim().IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                mUIServices.MessageBoxes.Show("Invalid name", "The name cannot be used as a folder name.", null, MessageIcon.Warning, this);
                return;
            }

            string path = Path;
            // An existing empty folder is accepted and used. A folder holding any file or
            // subfolder stops creation.
            if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            {
                mUIServices.MessageBoxes.Show("Invalid location", "The folder \"" + path + "\" is not empty. Please select another name or location.", null, MessageIcon.Warning, this);
                return;
            }

            var db = new ImageDB(path);
            var job = new Job("Create database", false) { Operation = path };
            // Assigned inside the task only after Open returns, so it stays -1 if creation fails
            // earlier.
            int handle = -1;
            try
            {
                IsBusy = true;
                job.Task = Task.Run(() =>
                {
                    Directory.CreateDirectory(path);
                    db.CreateCreateOperation(ImageDBType.Main).Perform(job.Cancellation, job.ProgressReport);
                    handle = db.Open(true);
                });
                mUIServices.JobDialogs.DialogFor(job, this).Show();
                // Awaiting the task rethrows an exception from the job here, so it reaches the
                // catch below.
                await job.Task;
                // Creation can finish without an exception yet leave the database offline; that
                // case is turned into an error as well.
                if (!db.IsOnline)
                {
                    throw new IOException("The new database could not be opened.");
                }
                Database = db;
                CloseView();
            }
            catch (Exception e)
            {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Error", "The database could not be created.", e.Message, MessageIcon.Error, this);
            }
            finally
            {
                // Runs on success too: the handle opened during creation is released, while
                // Database keeps the ImageDB object for the caller.
                db.Close(handle);
                IsBusy = false;
            }
        }
    }
}
