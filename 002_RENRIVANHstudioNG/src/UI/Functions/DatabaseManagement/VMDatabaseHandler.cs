/*
 * Keeps a browsable tree of image databases in step with the database service and lets the user
 * create, open or repair databases. The constructor builds the tree, mirrors the service's
 * database list into it and subscribes to that list's change notifications. Each later change
 * re-syncs the tree and selects the first database wrapped in that pass. Selecting a database in
 * the tree starts opening it. Browsing for a folder reuses a listed database with the same
 * identifier, otherwise test-opens the folder on a worker thread and adds it to the service only
 * if it came online.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Metro = RENRIVAN.UIBase.Metro;


namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// View model for database management; it must be disposed so it detaches from the service's
    /// list and closes and disposes the wrappers it created.
    /// </summary>
    public class VMDatabaseHandler : VMBase, IDisposable
    {
        #region State

        /// <summary>
        /// Service whose Databases collection is the source of truth; the constructor and Dispose
        /// cast that collection to INotifyCollectionChanged, so it must implement that interface.
        /// </summary>
        private IDatabases mDatabaseService;

        private IUIServices mUIServices;
        
        #endregion

        #region Observables

        /// <summary>
        /// Tree of VMImageDB wrappers; in this class its Databases collection is filled only by
        /// RefreshDatabaseList.
        /// </summary>
        public VMDatabaseTree Browser { get; private set; }
        
        #endregion

        #region Commands

        /// <summary>
        /// Each read builds a new command instance that runs the interactive create flow.
        /// </summary>
        public ICommand CreateNewDatabaseCommand
        {
            get
            {
                return new RelayCommand(
                    async (p) => await CreateNewDatabaseInteractiveAsync(),
                    null,
                    "Create new",
                    Metro.Icons.Icon(PackIconMaterialKind.DatabasePlus),
                    "Create a new database");
            }
        }

        public ICommand BrowseDatabaseCommand
        {
            get
            {
                return new RelayCommand(
                    async (p) => await BrowseForDatabaseInteractiveAsync(),
                    null,
                    "Open",
                    Metro.Icons.Icon(PackIconFontAwesomeKind.FolderOpenSolid),
                    "Browse for an existing database");
            }
        }

        public ICommand ShowRepairViewCommand
        {
            get
            {
                return new RelayCommand(
                    async (p) => await RepairInteractiveAsync(),
                    null,
                    "Repair",
                    Metro.Icons.Icon(PackIconMaterialKind.ToolboxOutline),
                    "Open repair database window.");
            }
        }

        #endregion

        #region Initialisation

        public VMDatabaseHandler(IDatabases databases, IUIServices uiServices)
        {
            mDatabaseService = databases;
            
            mUIServices = uiServices;

            Browser = new VMDatabaseTree(mUIServices, this);
            // Selecting a database in the tree starts opening it; the null-conditional covers a
            // cleared selection.
            Browser.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Browser.SelectedDatabase))
                {
                    Browser.SelectedDatabase?.BeginOpen();
                }
            };
            // Both experiment filters are on here, unlike the source tree of the import/export
            // dialog.
            Browser.ShowOngoingExperiments = true;
            Browser.ShowUnhandledExperiments = true;
            // The first sync passes false so it selects nothing itself; the selection is set
            // explicitly just below.
            RefreshDatabaseList(false);

            // Picks the database first by name, or null if the service holds none; setting it
            // fires the handler above, which opens it.
            Browser.SelectedDatabase = Browser.Databases.OrderBy(d => d.Name).FirstOrDefault();
            
            ((INotifyCollectionChanged)mDatabaseService.Databases).CollectionChanged += HandleDatabasesListChanged;
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// The event is detached first so later changes in the service's list no longer reach this
        /// instance while its wrappers are being closed.
        /// </summary>
        public void Dispose()
        {
            ((INotifyCollectionChanged)mDatabaseService.Databases).CollectionChanged -= HandleDatabasesListChanged;
            foreach (var db in Browser.Databases)
            {
                db.Close();
                db.Dispose();
            }
            
            Browser.Dispose();
        }

        #endregion

        #region Interactive methods

        private async Task CreateNewDatabaseInteractiveAsync()
        {
            // Only one create window at a time; if one is already open the command does nothing.
            if (!mUIServices.Windows.HasWindow(typeof(VMCreateDatabase), true))
            {
                var vm = new VMCreateDatabase(mUIServices);
                await mUIServices.Windows.Show(vm, this);
                // A null Database means the window closed without creating one; adding to the
                // service raises the list change, which wraps and selects the new database.
                if (vm.Database != null)
                {
                    mDatabaseService.AddDatabase(vm.Database);
                }
            }
        }

        private async Task BrowseForDatabaseInteractiveAsync()
        {
            // Ignores the command while a test-open is still running.
            if (IsBusy){ return; }
            var path = mUIServices.FolderDialogs.ShowDialog("Select an Image Database Folder", null, this);
            // A null path means the folder dialog was cancelled.
            if (path != null)
            {
                var guid = ImageDB.DatabaseAt(path);
                if (guid != Guid.Empty)
                {
                    // A database already listed with the same identifier is reselected rather than
                    // added a second time.
                    var vm = Browser.Databases.FirstOrDefault(d => d.GUID == guid);
                    if (vm != null)
                    {
                        // For a database that is open but not up, the browsed folder becomes its
                        // new root path before it is selected.
                        if (vm.IsOpen && !vm.IsUp)
                        {
                            vm.Model.NewRootPath(path);
                        }

                        Browser.SelectedDatabase = vm;
                        return;
                    }
                }
                
                // Otherwise the folder is opened only to test that it comes online; the handle
                // returned by Open is closed again in finally, and the service receives the
                // ImageDB itself.
                var db = new ImageDB(path);
                var databaseHandle = -1;
                var up = false;
                var error = "";
                try
                {
                    IsBusy = true;
                    // Open runs on a thread-pool thread while a job dialog shows it; if it throws,
                    // the handle stays -1 so nothing is closed.
                    var task = Task.Run<int>(() => db.Open(true));
                    var job = new Job<int>("Open database", false);
                    job.Operation = $"Opening database at \"{path}\"";
                    job.Task = task;
                    mUIServices.JobDialogs.DialogFor(job, this).Show();
                    databaseHandle = await task;
                }
                catch (Exception ex)
                {
                    // The inner exception's message is shown when there is one, otherwise the
                    // exception's own.
                    error = ex.InnerException?.Message ?? ex.Message;
                }
                finally
                {
                    // IsOnline is read even after a failure, so this flag, not whether an
                    // exception occurred, decides between the error message and adding the
                    // database.
                    up = db.IsOnline;
                    if (databaseHandle != -1)
                    {
                        db.Close(databaseHandle);
                    }

                    IsBusy = false;
                }

                if (!up)
                {
                    mUIServices.MessageBoxes.Show("Error", $"The database could not be opened.", String.IsNullOrEmpty(error) ? "Please refer to log file for details." : error , MessageIcon.Error, this);
                }
                else
                {
                    // Adding to the service raises the list change, which wraps the database in
                    // the tree and selects it.
                    mDatabaseService.AddDatabase(db);
                }
            }
        }

        public async Task RepairInteractiveAsync()
        {
            // The repair view model is disposed as soon as the task returned by Show completes.
            using (var vm = new VMDatabaseRepair(mUIServices))
            {
                await mUIServices.Windows.Show(vm, this);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Every change, whatever its action, triggers a full sync that selects the first newly
        /// wrapped database.
        /// </summary>
        private void HandleDatabasesListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshDatabaseList(true);
        }
        
        /// <summary>
        /// Brings the tree in line with the service: wrappers are matched to databases by model
        /// reference, the factory callback wraps each unmatched database, gives it its operations
        /// object and starts opening it when online, and the other callback closes and disposes a
        /// wrapper it is given. Example: service holds A and B, tree holds a wrapper of A; B is
        /// wrapped and, with selectFirst true, selected.
        /// </summary>
        private void RefreshDatabaseList(bool selectFirst = false)
        {
            VMImageDB firstAdded = null;
            Browser.Databases.SynchronizeWith(mDatabaseService.Databases, (vm, db) => vm.Model == db, (db) =>
            {
                var vm = new VMImageDB(db);
                vm.Operations = new VMImageDBOperations(vm, mDatabaseService, mUIServices, this);
                if (db.IsOnline)
                {
                    vm.BeginOpen();
                }

                // Only the first wrapper created in this pass is remembered for selection.
                firstAdded = firstAdded ?? vm;
                return vm;
            }, (db) =>
            {
                db.Close();
                db.Dispose();
            });

            if (firstAdded != null && selectFirst)
            {
                Browser.SelectedDatabase = firstAdded;
            }
        }

        #endregion
    }
}
