using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Base class for view models of workspace views/systems.
    /// </summary>
    /// <remarks>
    /// A workspace view model is one that encapsulates a view/action that
    /// switches data context between image databases.
    /// </remarks>
    public class VMWorkspaceBase : VMBase
    {
        /// <summary>
        /// This is a multicast Func&lt;bool&gt;, so with several subscribers only the last
        /// handler's return value decides whether the change goes ahead.
        /// </summary>
        public event Func<bool> ConfirmChangeDatabase;
        public event Action<VMProject> ProjectSelected;
        public event Action<VMGroup> GroupSelected;
        public event Action<VMFrame> FrameSelected;

        /// <summary>
        /// Allows access to available image databases
        /// </summary>
        public ObservableCollection<VMImageDB> Databases { get; }

        /// <summary>
        /// A collection view for easy access to the databases
        /// </summary>
        public ICollectionView DatabasesCollectionView { get; }

        /// <summary>
        /// Flag for whether or not at least one database is available
        /// </summary>
        public bool HasDatabases => Databases.Any();

        /// <summary>
        /// Currently active database to work on
        /// </summary>
        public VMImageDB Database
        {
            get { return mDatabase; }
            set
            {
                if (mDatabase != value)
                {
                    // If the user gets a say in the change, revert the UI to the current database
                    if ((ConfirmChangeDatabase != null) && !ConfirmChangeDatabase())
                    {
                        // Post a task for the notifications since we are within a property setter that will assign the 'value' coming in 
                        // right after the notification is sent. This is to ensure that the UI gets a fresh update after the setter has unwound.
                        // Why this may matter is that the data grid selection, which has no backing View Model collection, depends on knowing that
                        // the database has changed to update itself, otherwise the WPF will change the selection automatically or leave items selected
                        // that are no longer in the ItemsSource collection.
                        SynchronizationContext.Current.Post(d => 
                        {
                            mDatabase = (VMImageDB)d;
                            NotifyPropertyChanged(nameof(Database));
                        }, mDatabase);

                        // Only the field is swapped here and the Lister subscriptions are not
                        // touched, so they stay on the old database that the posted callback puts
                        // back.
                        mDatabase = value;
                        NotifyPropertyChanged(nameof(Database));
                    }
                    // Otherwise just switch databases in the usual way
                    else
                    {
                        SwitchDatabase(value);
                    }
                }
            }
        }

        public VMWorkspaceBase(IDatabases databaseService, IUIServices uiServices)
        {
            mDatabaseService = databaseService;
            mUIServices = uiServices;

            // Add databases
            Databases = new ObservableCollection<VMImageDB>();
            DatabasesCollectionView = CollectionViewSource.GetDefaultView(Databases);
            // Only the view is sorted by Name. Databases itself keeps insertion order.
            DatabasesCollectionView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            foreach (var db in mDatabaseService.Databases)
                Databases.Add(new VMImageDB(db));

            // Set current database
            Database = Databases.FirstOrDefault(d => d.Model == mDatabaseService.Default) ?? Databases.FirstOrDefault();

            // and register to be notified of changes
            ((INotifyCollectionChanged)mDatabaseService.Databases).CollectionChanged += HandleDatabasesChanged;
        }

        #region Disposable

        /// <summary>
        /// Undo bindings etc.
        /// </summary>
        public virtual void Dispose()
        {
            // This must come before the view models are disposed, because it closes the current
            // database and detaches its handlers.
            SwitchDatabase(null);
            ((INotifyCollectionChanged)mDatabaseService.Databases).CollectionChanged -= HandleDatabasesChanged;
            foreach (var db in Databases)
                db.Dispose();
        }

        #endregion

        #region Database switching

        /// <summary>
        /// Interactively switches to another database from the "UI perspective"
        /// </summary>
        public bool SwitchDatabaseInteractive(VMImageDB db)
        {
            // Returns false when db is unknown, already current, or the change is declined.
            if (Databases.Contains(db) && (db != Database))
            {
                // Give a change to object to change of data to be displayed
                if ((ConfirmChangeDatabase != null) && !ConfirmChangeDatabase())
                    return false;

                SwitchDatabase(db);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overridable handler for when the database becomes ready to use
        /// </summary>
        protected virtual void OnDatabaseUp()
        {
        }

        /// <summary>
        /// Overridable handler for when the database is no longer usable
        /// </summary>
        protected virtual void OnDatabaseNotUp()
        {
        }

        /// <summary>
        /// Overridable handler for when the database has been changed
        /// </summary>
        /// <param name="newDB"></param>
        protected virtual void OnSwitchDatabase(VMImageDB newDB)
        {
        }

        /// <summary>
        /// Overridable handler for when projects have been added to the database
        /// </summary>
        protected virtual void OnProjectsAdded(List<int> projectIDs)
        {
        }

        /// <summary>
        /// Overridable handler for when projects have been deleted from the database
        /// </summary>
        protected virtual void OnProjectsDeleted(List<int> projectIDs)
        {
        }

        /// <summary>
        /// Overridable handler for when groups have been added to the database
        /// </summary>
        protected virtual void OnGroupsAdded(List<int> groupIDs)
        {
        }

        /// <summary>
        /// Overridable handler for when groups have been deleted from the database
        /// </summary>
        protected virtual void OnGroupsDeleted(List<int> groupIDs)
        {
        }

        /// <summary>
        /// Overridable handler for when groups have been moved between projects
        /// </summary>
        protected virtual void OnGroupsMoved(List<int> groupIDs)
        {
        }

        /// <summary>
        /// Overridable handler for when frames have been added to the database
        /// </summary>
        protected virtual void OnFramesAdded(List<(Guid, int)> frames)
        {
        }

        /// <summary>
        /// Overridable handler for when frames have been deleted from the database
        /// </summary>
        protected virtual void OnFramesDeleted(List<(Guid, int)> frames)
        {
        }

        /// <summary>
        /// Overridable handler for when frames have been moved between groups
        /// </summary>
        protected virtual void OnFramesMoved(List<(Guid, int, int)> frames)
        {
        }

        protected void NotifyProjectSelected(VMProject project)
        {
            ProjectSelected?.Invoke(project);
        }

        protected void NotifyGroupSelected(VMGroup group)
        {
            GroupSelected?.Invoke(group);
        }

        protected void NotifyFrameSelected(VMFrame frame)
        {
            FrameSelected?.Invoke(frame);
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Switches the currently active database
        /// </summary>
        void SwitchDatabase(VMImageDB db)
        {
            // This is called before mDatabase changes, so an override sees the outgoing database
            // through Database and the incoming one as the argument, which is null on Dispose.
            OnSwitchDatabase(db);

            // Uninstall the old database from the UI
            if (mDatabase != null)
            {
                // Close runs before the handlers are detached, so Lister or IsUp events raised
                // while closing still reach this object.
                mDatabase.Close();
                mDatabase.Lister.ProjectsAdded -= OnProjectsAdded;
                mDatabase.Lister.ProjectsDeleted -= OnProjectsDeleted;
                mDatabase.Lister.GroupsAdded -= OnGroupsAdded;
                mDatabase.Lister.GroupsDeleted -= OnGroupsDeleted;
                mDatabase.Lister.GroupsMoved -= OnGroupsMoved;
                mDatabase.Lister.FramesAdded -= OnFramesAdded;
                mDatabase.Lister.FramesDeleted -= OnFramesDeleted;
                mDatabase.Lister.FramesMoved -= OnFramesMoved;
                mDatabase.PropertyChanged -= HandleDatabasePropertyChanged;
            }

            // Set the current database
            mDatabase = db;

            // Prepare new database for use
            if (mDatabase != null)
            {
                mDatabase.Lister.ProjectsAdded += OnProjectsAdded;
                mDatabase.Lister.ProjectsDeleted += OnProjectsDeleted;
                mDatabase.Lister.GroupsAdded += OnGroupsAdded;
                mDatabase.Lister.GroupsDeleted += OnGroupsDeleted;
                mDatabase.Lister.GroupsMoved += OnGroupsMoved;
                mDatabase.Lister.FramesAdded += OnFramesAdded;
                mDatabase.Lister.FramesDeleted += OnFramesDeleted;
                mDatabase.Lister.FramesMoved += OnFramesMoved;
                mDatabase.PropertyChanged += HandleDatabasePropertyChanged;

                // Open database (async) and notify when it (and listings) are ready
                mDatabase.BeginOpen((s, o) =>
                {
                    if (o)
                        OnDatabaseUp();
                });
            }

            NotifyPropertyChanged(nameof(Database));
        }

        /// <summary>
        /// Handler for added or removed databases from the global repository.
        /// </summary>
        void HandleDatabasesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Check if we should add any elements to the Databases collection
            foreach (ImageDB db in mDatabaseService.Databases)
            {
                if (!Databases.Any(d => d.Model == db))
                {
                    Databases.Add(new VMImageDB(db));
                }
            }

            // Check if we have any elements to remove from the root collection
            bool removedCurrent = false;
            for (int i = Databases.Count - 1; i >= 0; i--)
            {
                if (!mDatabaseService.Databases.Contains(Databases[i].Model))
                {
                    if (Databases[i] == mDatabase)
                    {
                        SwitchDatabase(null);
                        removedCurrent = true;
                    }
                    Databases[i].Dispose();
                    Databases.RemoveAt(i);
                }
            }

            if (removedCurrent)
                SwitchDatabase(Databases.FirstOrDefault(d => d.Model == mDatabaseService.Default) ?? Databases.FirstOrDefault());

            NotifyPropertyChanged(nameof(DatabasesCollectionView));
            NotifyPropertyChanged(nameof(HasDatabases));
        }

        /// <summary>
        /// Handler for changes to the <see cref="Database"/> property
        /// </summary>
        void HandleDatabasePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This only reacts to IsUp on the current database.
            if ((sender == Database) && (e.PropertyName == nameof(VMImageDB.IsUp)))
            {
                if (Database.IsUp)
                    OnDatabaseUp();
                else
                    OnDatabaseNotUp();
            }
        }

      #endregion

        protected IDatabases mDatabaseService;
        protected IUIServices mUIServices;
        protected VMImageDB mDatabase;
    }
}
