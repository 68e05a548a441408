using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.IconPacks;
using RENRIVAN.Common.Misc;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy
{
    /// <summary>
    /// <para>
    /// Represents image database. Contians all of the state information regarding the database (including open/closed, 
    /// busy/not busy and storage statistics). It also contains all of the commands that may be run on it.
    /// </para>
    /// </summary>
    public class VMImageDB : VMBase
    {
        /// <summary>
        /// A null MB means the size has not been calculated.
        /// </summary>
        public class DatabaseSize
        {
            public int? MB { get; set; }

            public string SizeString
            {
                get
                {
	                if (!MB.HasValue)
		                return "Not calculated";
	                // Only sizes above 1024 MB switch to GB, so 1536 gives "1.5 GB", 2048 gives "2
	                // GB", and exactly 1024 stays "1024 MB". Zero or negative values show "0 MB".
	                if (MB > 1024)
		                return (MB.Value / 1024.0).ToString("#.#") + " GB";
	                if (MB > 0)
		                return MB.ToString() + " MB";
	                return "0 MB";
                }
            }
        }

        public RENRIVAN.ImageDatabase.ImageDB Model { get; set; }

		/// <summary>
		/// This instance is shared by every database and has a null MB.
		/// </summary>
		private static readonly NotifyTaskCompletion<DatabaseSize> _zeroSizeTask = new NotifyTaskCompletion<DatabaseSize>( Task.FromResult(new DatabaseSize()) );

		private CancellationTokenSource mOperationsCTS;

		private Task mOpenTask = Task.CompletedTask;
		private int mDatabaseHandle = -1;
		private Action<VMImageDB, bool> mOpenCompleteAction = null;
		private bool mIsClosing;
		private bool mSizeIsRequested = false;

		private ImageDB.Stats mStats = ImageDB.Stats.Empty;

		private NotifyTaskCompletion<DatabaseSize> mSizeTask = _zeroSizeTask;

		private int mTotalVolumeSpaceMB;
		private int mUsedVolumeSpaceMB;
		private int mFreeVolumeSpaceMB;
		private ModelDatabaseLister mLister = null;

		#region Public Properties

		/// <summary>
		/// Unique database identifier
		/// </summary>
		public Guid GUID => Model.GUID;

		/// <summary>
		/// Path of databae (on drive)
		/// </summary>
		public string Path => Model.RootPath;

		/// <summary>
		/// Info and remarks about where the database is located
		/// </summary>
		public string LocationInfo => Model.LocationInfo;

		/// <summary>
		/// Time the database was created
		/// </summary>
		public DateTime CreateTime => Model.CreateTime;

		/// <summary>
		/// True when the database is on a drive and not a zip archive or FTP server
		/// </summary>
		public bool IsOnDrive => Model.IsOnDrive;

		/// <summary>
		/// Total space available on the drive containing the database root path in MB
		/// </summary>
		public int TotalVolumeSpaceMB => mTotalVolumeSpaceMB;

		/// <summary>
		/// Total space used on the drive containing the database root path in MB
		/// </summary>
		public int UsedVolumeSpaceMB => mUsedVolumeSpaceMB;

		/// <summary>
		/// Total free space used on the drive containing the database root path in MB
		/// </summary>
		public int FreeVolumeSpaceMB => mFreeVolumeSpaceMB;

		/// <summary>
		/// Free size on drive where database root path is located
		/// </summary>
		public string FreeVolumeSpaceString => ( FreeVolumeSpaceMB / 1024.0 ).ToString( "#0 GB free" );

		/// <summary>
		/// Time the database was created in String format
		/// </summary>
		public string CreateTimeString => CreateTime.ToShortDateString() + " " + CreateTime.ToShortTimeString();

		/// <summary>
		/// Database name
		/// </summary>
		public string Name
		{
			get => Model.Name;
			set => Model.Rename( value );
		}

		/// <summary>
		/// Last statistics retrieved from when the database was last open
		/// </summary>
		public ImageDB.Stats Stats => mStats;

		/// <summary>
		/// Task that calculates size, if performed (otherwise completed with null value)
		/// </summary>
		public NotifyTaskCompletion<DatabaseSize> SizeTask
		{
			get => mSizeTask;
			private set => SetProperty(ref mSizeTask, value);
		}

		/// <summary>
		/// Provides database query on this database
		/// </summary>
		public ModelDatabaseLister Lister
		{
			get
			{
				// The constructor subscribes to the lister's events, so it is created once here
				// and kept for the object's lifetime.
				if ( mLister == null )
					mLister = ModelDatabaseLister.ListerForDatabase( Model );
				return mLister;
			}
		}

		#endregion

		#region State Properties

		private bool mIsOpening = false;
		private bool mIsOpen = false;
		private bool mIsUp = false;
		private bool mIsDown = false;
		private bool mIsBusy = false;

		/// <summary>
		/// True when the database is actively opening
		/// </summary>
		public bool IsOpening
		{
			get => mIsOpening;
			private set => SetProperty(ref mIsOpening, value);
		}

		/// <summary>
		/// True when the database is open and ready for services. Also, some services may become disabled (Bring Down) when
		/// the database is busy and serivces are already operating
		/// </summary>
		public bool IsOpen
		{
			get => mIsOpen;
			private set
			{
				if ( SetProperty(ref mIsOpen, value) )
					UpdateUpDownBusyState();
			}
		}

		/// <summary>
		/// True when the database is "up". This usually indicates the database is open and performing services
		/// </summary>
		public bool IsUp
		{
			get => mIsUp;
			private set => SetProperty(ref mIsUp, value);
		}

		/// <summary>
		/// True when the database is "down". This usually indicates the database is closed and performing no services
		/// </summary>
		public bool IsDown
		{
			get => mIsDown;
			private set => SetProperty(ref mIsDown, value);
		}

		/// <summary>
		/// True when the database is actively servicing
		/// </summary>
		public bool IsBusy
		{
			get => mIsBusy;
			private set => SetProperty(ref mIsBusy, value);
		}

		#endregion

		#region Operations

		/// <summary>
		/// Performing service-specific operations
		/// </summary>
		public VMImageDBOperations Operations { get; set; }

		#endregion

		#region Commands

		public ICommand OpenCommand => new RelayCommand((p) =>
		{
			BeginOpen();
		}, (p) =>
		{
			return !IsOpen && !IsOpening;
		} );

		public ICommand CloseCommand => new RelayCommand(( p ) =>
		{
			Close();
		}, ( p ) =>
		{
			return IsOpen;
		} );

		public ICommand UpdateStorageSizeCommand => new RelayCommand(p =>
		{
			mSizeIsRequested = true;
			// Setting the flag makes every later UpdateStats call recalculate the size as well.
			SizeTask = GetRetrieveSizeTask();
		}, 
		p => IsUp && SizeTask.IsSuccessfullyCompleted,
		"Refresh storage size", Icons.Icon(PackIconMaterialKind.Refresh), "Updates the storage size calculation for the database" );
		#endregion

		#region Public Methods

		public VMImageDB(RENRIVAN.ImageDatabase.ImageDB db)
		{
			Model = db;
			Model.PropertyChanged += HandleImageDB_PropertyChanged;
			Model.Deleted += HandleImageDB_Deleted;

			Lister.ExperimentCreated += HandleExperimentCreatedOrDeleted;
			Lister.ExperimentDeleted += HandleExperimentCreatedOrDeleted;
			Lister.ContentChanged += HandleContentChanged;
		}

		public void Dispose()
		{
			// Close runs first so the database handle is released before the event handlers are
			// detached.
			Close();

			Lister.ExperimentCreated -= HandleExperimentCreatedOrDeleted;
			Lister.ExperimentDeleted -= HandleExperimentCreatedOrDeleted;
			Lister.ContentChanged -= HandleContentChanged;

			Model.PropertyChanged -= HandleImageDB_PropertyChanged;
			Model.Deleted -= HandleImageDB_Deleted;
		}

		/// <summary>
		/// Begins opening the database. Only works when the database is closed (regardless of the busy state)
		/// When the database is opened, operations (e.g., File Importer) can be performed.
		/// </summary>
		/// <param name="complete">Will be called once the open operation has completed. TRUE is passed when the open 
		/// succeeded and FALSE if the open failed. This may be be performed if the callback would like to begin
		/// an opertion on the database. If the database might already be open, however, the callback will be called immediately.</param>
		public void BeginOpen(Action<VMImageDB, bool> complete = null)
		{
			if ( !IsOpen && !IsOpening )
			{
				// Each open gets a fresh token source. Close cancels it and sets it to null, which
				// is what lets running size calculations stop.
				mOperationsCTS = new CancellationTokenSource();

				mIsClosing = false;
				IsOpening = true;
				// Each open stores its own callback, so one left from an earlier open is not kept.
				mOpenCompleteAction = complete;
				// OpenAsync returns this task. While the database is already open or opening, it
				// returns the task from the earlier open.
				mOpenTask = DoOpenInternalAsync();
			}
			else if ( IsOpen && complete != null )
				complete( this, Model.IsOnline );
			else if ( IsOpening && complete != null )
				mOpenCompleteAction += complete;
		}

		/// <summary>
		/// Opens the database and returns a task that can be awaited. You should use the Open/Close Commands, however,
		/// if you want to open a database from a menu command.
		/// </summary>
		public Task OpenAsync()
		{
			BeginOpen();
			return mOpenTask;
		}

		/// <summary>
		/// Closes the database if it is open. Stops all operations underway, if it is opened
		/// </summary>
		public void Close()
		{
			if ( IsOpen || IsOpening )
			{
				// mIsClosing stays true until the next BeginOpen, so repeated Close calls do
				// nothing and a pending open closes its handle.
				if ( !mIsClosing )
				{
					mIsClosing = true;

					// In order to produce a reliable shutdown, we need to cancel all the database operations
					mOperationsCTS?.Cancel();

					// NOTE: Need to unlock the database!
					if ( mDatabaseHandle >= 0 )
					{
						Model.Close( mDatabaseHandle );
						mDatabaseHandle = -1;
					}
					// IsOpening is not cleared here. When a close interrupts an open,
					// DoOpenInternalAsync clears it once the open returns.
					IsOpen = false;
					mOperationsCTS = null;

					System.Console.WriteLine( $"VMImageDB closed {Path}{(Model.IsOnline ? "(Model still ONLINE)" : "")}" );
				}
			}
		}

		/// <summary>
		/// Updates database stats (e.g., after a task was completed that probably changed the database)
		/// </summary>
		public void UpdateStats()
		{
			if ( Model.IsOnDrive )
			{
				mTotalVolumeSpaceMB = Model.GetDiskSizeTotalMB();
				NotifyPropertyChanged( nameof( TotalVolumeSpaceMB ) );

				mFreeVolumeSpaceMB = Model.GetDiskSizeFreeMB();
				NotifyPropertyChanged( nameof( FreeVolumeSpaceMB ) );
				NotifyPropertyChanged( nameof( FreeVolumeSpaceString ) );

				// Used space is derived, for example 500000 MB total and 120000 MB free give
				// 380000 MB used. When the database is not on a drive, the previous volume values
				// are kept.
				mUsedVolumeSpaceMB = mTotalVolumeSpaceMB - mFreeVolumeSpaceMB;
				NotifyPropertyChanged( nameof( UsedVolumeSpaceMB ) );
			}

			mStats = Model.GetStats();
			NotifyPropertyChanged( nameof( Stats ) );

			// A new calculation starts only if a size was requested once and the previous one
			// finished successfully. It never starts while one is still running.
			if ( mSizeIsRequested && mSizeTask.IsSuccessfullyCompleted )
			{
				// GetRetrieveSizeTask will start a new size task
				SizeTask = GetRetrieveSizeTask();
			}
		}

		/// <summary>
		/// Returns a list of view model experiments
		/// </summary>
		/// <returns></returns>
		public List<VMExperiment> GetExperiments()
		{
			return Lister.GetExperiments().Select( e => new VMExperiment( e ) ).ToList();
		}

		/// <summary>
		/// Returns any projects in the database (v1)
		/// </summary>
		/// <returns></returns>
		public List<VMProject> GetProjects()
		{
			List<VMProject> projects = new List<VMProject>();
			// Projects are returned oldest first.
			foreach ( var mode in Lister.GetProjects().OrderBy( p => p.CreateDateTime ) )
				projects.Add( new VMProject( mode, this ) );
			return projects;
		}
		#endregion

		#region Private Methods

		private async Task DoOpenInternalAsync()
		{
			try
			{
				// DATABASE OPEN: Opening and closing a databse too frequently seems to cause hangs (e.g., happens
				// when deleting multiple experiments in a row). It's recommended by IMAGE DATABASE that we spend a few
				// second initializing a database and if the user tells us to close it, we let the open survive until
				// the opening completes and then close it.

				mDatabaseHandle = await Task.Run<int>( () =>
				{
					int handle = Model.Open( true );

					// If Close was called while the open was still running, the handle is released
					// here on the worker thread once the open finishes. The open is never cut
					// short, and Close cannot release it itself because mDatabaseHandle is still
					// -1 at that point.
					if ( mIsClosing && handle >= 0 )
					{
						Model.Close( handle );
						handle = -1;
					}
					return handle;
				} );

				// When a close arrived during the open, IsOpen stays false and only IsOpening is
				// cleared. The completion callback is not called on this path.
				if ( mIsClosing )
				{
					if ( mDatabaseHandle >= 0 )
					{
						Model.Close( mDatabaseHandle );
						mDatabaseHandle = -1;
					}
					IsOpening = false;
					return;
				}
				// Setting IsOpen recomputes IsUp, IsDown and IsBusy, so the IsUp check below
				// already sees the opened state.
				IsOpen = true;

				// Stats are read only while the database is online and not busy.
				if ( IsUp )
					UpdateStats();

				// The callback is cleared after it runs so that a later open without a callback
				// does not call it again.
				if ( mOpenCompleteAction != null )
				{
					mOpenCompleteAction( this, Model.IsOnline );
					mOpenCompleteAction = null;
				}

				IsOpening = false;
				CommandManager.InvalidateRequerySuggested();
			}
			catch
			{
				// A failed open ends the opening state and reports false to the callback.
				var action = mOpenCompleteAction;
				mOpenCompleteAction = null;
				IsOpening = false;
				action?.Invoke( this, false );
				CommandManager.InvalidateRequerySuggested();
			}
		}

		private NotifyTaskCompletion<DatabaseSize> GetRetrieveSizeTask()
		{
			// The shared completed task has a null MB, so it reads "Not calculated" rather than a
			// zero size.
			if ( IsUp )
			{
				// Database size is calculated as a total of file sizes, which can be slow
				return new NotifyTaskCompletion<DatabaseSize>( Task.Run( () =>
				{
					DatabaseSize size = new DatabaseSize();
					// After Close the token source is null, so MB stays null and SizeString shows
					// "Not calculated".
					if ( mOperationsCTS != null )
						size.MB = Model.GetStorageSizeMB( mOperationsCTS.Token );
					return size;
				} ) );
			}
			else
				return _zeroSizeTask;
		}

		private void UpdateUpDownBusyState()
		{
			// All three flags are false while closed. While open exactly one is true: busy takes
			// precedence, otherwise online gives up and offline gives down.
			IsUp = IsOpen && !Model.IsBusy && Model.IsOnline;
			IsDown = IsOpen && !Model.IsBusy && !Model.IsOnline;
			IsBusy = IsOpen && Model.IsBusy;
		}

		/// <summary>
		/// Update view model properties when model properties change
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void HandleImageDB_PropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			if ( e.PropertyName == nameof( ImageDB.IsOnline ) )
				UpdateUpDownBusyState();
			else if ( e.PropertyName == nameof( ImageDB.IsBusy ) )
				UpdateUpDownBusyState();
			else if ( e.PropertyName == nameof( ImageDB.Name ) )
				NotifyPropertyChanged( nameof( Name ) );
			else if ( e.PropertyName == nameof( ImageDB.GUID ) )
				NotifyPropertyChanged( nameof( GUID ) );
			else if ( e.PropertyName == nameof( ImageDB.LocationInfo ) )
				NotifyPropertyChanged( nameof( LocationInfo ) );
			else if ( e.PropertyName == nameof( ImageDB.IsOnDrive ) )
				NotifyPropertyChanged( nameof( IsOnDrive ) );
			else if ( e.PropertyName == nameof( ImageDB.RootPath ) )
				NotifyPropertyChanged( nameof( Path ) );
			else if ( e.PropertyName == nameof( ImageDB.CreateTime ) )
			{
				NotifyPropertyChanged( nameof( CreateTime ) );
				NotifyPropertyChanged( nameof( CreateTimeString ) );
			}
		}

		private void HandleImageDB_Deleted( ImageDB imageDB )
		{
		}

		private void HandleExperimentCreatedOrDeleted( Guid experiment )
		{
			// Stats are refreshed only while up, so changes made while busy or offline are not
			// picked up here.
			if ( IsUp )
				UpdateStats();

		}

		private void HandleContentChanged()
		{
			if ( IsUp )
				UpdateStats();
		}

		#endregion

	}
}
