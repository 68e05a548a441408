using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;


namespace RENRIVAN.HstudioNG.UI.Framework.Legacy
{
	/// <summary>
	/// Functional user interface operations for image database view models
	/// </summary>
	/// <remarks>
	/// This can be used to provide image operations to a VMImageDB (image database view model), closely tied to
	/// its UI presentation.
	/// </remarks>
	public class VMImageDBOperations : VMBase
	{
		// Dependencies (UI interface services)
		IDatabases mDatabasesService;
		IUIServices mUIServices;
		object mOwnerVM;


		public VMImageDB DB { get; private set; }

		public bool IsDeveloperMode => App.IsDeveloperMode;

		public VMImageDBOperations(VMImageDB db, IDatabases databases, IUIServices uiServices, object ownerVM)
		{
			DB = db;
			mDatabasesService = databases;
			mUIServices = uiServices;
			mOwnerVM = ownerVM;
		}



		#region Commands

		public ICommand MoveCommand
		{
			get
			{
				// Every read of the property builds a new command instance.
				return new RelayCommand(
					async (p) => await MoveInteractiveAsync(),
					(p) => DB.IsUp && !DB.IsBusy,
					"Move...", (FrameworkElement)Icons.Icon(PackIconMaterialKind.FolderMove), "Move the database to a different location");
			}
		}

		public ICommand DeleteCommand
		{
			get
			{
				return new RelayCommand(
					async (p) => await DeleteInteractiveAsync(),
					(p) => DB.IsUp && !DB.IsBusy,
					"Delete...", (FrameworkElement)Icons.Icon(PackIconFontAwesomeKind.TrashSolid), Brushes.DarkRed, 
					"Delete the database and all its contents");
			}
		}


		public ICommand ImportCommand
		{
			get
			{
				// The command parameter becomes the preselected source. Anything that is not a
				// VMImageDB becomes null, which means no source.
				return new RelayCommand(
					async (p) => await ImportInteractiveAsync((p as VMImageDB)),
					(p) => DB.IsUp,
					"Import...", (FrameworkElement)Icons.Icon(PackIconMaterialKind.Import), "Import to the database");
			}
		}


		public ICommand ExportCommand
		{
			get
			{
				return new RelayCommand(
					async (p) => await ExportInteractiveAsync(),
					(p) => DB.IsUp,
					"Export...", (FrameworkElement)Icons.Icon(PackIconMaterialKind.Export), "Export from the database");
			}
		}

		public ICommand FindExperimentsCommand
		{
			get
			{
				return new RelayCommand(
					async (p) => await FindExperimentsInteractiveAsync(),
					(p) => DB.IsUp,
					"Find Hstudio™ experiments...", (FrameworkElement)Icons.Icon(PackIconMaterialKind.InboxArrowDown),
					"Attempt to find older experiments captured in Hstudio™ to make the data available for analysis in AppSuite");
			}
		}


		public ICommand RemoveFromKnownCommand
		{
			get
			{
				// There is no can-execute predicate, so removing is offered even when the database
				// is down or busy.
				return new RelayCommand((p) => RemoveFromKnownInteractive(), null,
					"Remove from list", (FrameworkElement)Icons.Icon(PackIconMaterialKind.PlaylistMinus), "Remove this database from the list of remembered databases. If needed it can be found again.");
			}
		}

		public ICommand ShowLocationInExplorerCommand
		{
			get
			{
				return new RelayCommand((p) => VisitLocationInExplorerInteractive(), (p) => !string.IsNullOrEmpty(DB.Path),
					"Show location", (FrameworkElement)Icons.Icon(PackIconEntypoKind.Folder), "Go to database location in explorer.");
			}
		}

		#endregion



		#region User operations

		/// <summary>
		/// Display a UI dialog for moving a locally stored image database to another location,
		/// Also used for the More... options in the database list panel
		/// </summary>
		public async Task MoveInteractiveAsync()
		{
			bool wasOpen;
			if (!EnsureClosed(out wasOpen)) return;

			// Result waits for the size task if it is still running. An unknown size (null MB) is
			// passed as 0.
			var vm = new VMMoveDatabase(DB.Model, DB.SizeTask.Result.MB ?? 0, mUIServices);
			await mUIServices.Windows.Show(vm, mOwnerVM);
			// Reopens after the dialog closes, whatever the dialog's outcome.
			if (wasOpen) DB.BeginOpen();
		}


		/// <summary>
		/// Display a UI dialog for deleting a locally stored image database.
		/// Also used for the More... options in the database list panel
		/// </summary>
		public async Task DeleteInteractiveAsync()
		{
			// IsBusy is set only after both confirmations, so this guard blocks a second delete
			// while one is running.
			if (IsBusy) return;
			bool wasOpen;
			if (!EnsureClosed(out wasOpen)) return;
			// Both confirmations must return Yes, and No is the default. The second box is shown
			// only after a Yes to the first.
			if (mUIServices.MessageBoxes.Show(
				"Confirm Delete 1 of 2",
				"Warning: The database \"" + DB.Name + "\" will be deleted." + Environment.NewLine + Environment.NewLine +
				"All" + (DB.Stats.NbrOfExperiments > 0 ? (" " + DB.Stats.NbrOfExperiments) : "") + " experiments in the database, including images and result analyses will be removed. This cannot be undone. Are you sure?",
				null, MessageIcon.Warning,
				MessageOptions.YesNo, MessageResult.No, mOwnerVM) != MessageResult.Yes ||
				mUIServices.MessageBoxes.Show("Confirm Delete 2 of 2", "Final warning, proceed with deletion?", null, MessageIcon.Warning,
				MessageOptions.YesNo, MessageResult.No, mOwnerVM) != MessageResult.Yes)
			{
				if (wasOpen) DB.BeginOpen();
				return;
			}

			Job job = new Job("Deleting");
			try
			{
				IsBusy = true;
				var dbAccessor = ModelDatabaseLister.ListerForDatabase(DB.Model);
				await mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show().WhenShown();
				// Runs on a worker thread. The job's cancellation and progress let the dialog
				// abort the deletion and show progress.
				job.Task = Task.Run(() => { dbAccessor.DeleteDatabase(job.Cancellation, job.ProgressReport); });
				await job.Task;
				// There is no reopen on success, because the database no longer exists.
				mUIServices.MessageBoxes.Show("Database deleted", "The database was successfully deleted.", null, MessageIcon.Information, mOwnerVM);
				// Don't remove from known databases, because operation is started from the database itself
			}
			catch (Exception e)
			{
				// Don't complain just because user aborted the transfer (try-catch not needed, because canceling is done by user)
				if (!(e is OperationCanceledException))
				{
					App.LogException(e);
					mUIServices.MessageBoxes.Show("Error", "An error was encountered during the operation.", e.Message, MessageIcon.Error, mOwnerVM);
				}
				// After a failure or a cancel, the database may still exist, so the earlier open
				// state is restored.
				if (wasOpen) DB.BeginOpen();
			}
			finally
			{
				IsBusy = false;
			}
		}



		/// <summary>
		/// Remove the database from the list of known (remembered) databases; it exists still where it was and can be added once again.
		/// </summary>
		public void RemoveFromKnownInteractive()
		{
			bool wasOpen;
			if (!EnsureClosed(out wasOpen)) return;
			if (mUIServices.MessageBoxes.Show("Remove from list", "Remove database \"" + DB.Name +
				"\" from the list of remembered databases?" + Environment.NewLine + Environment.NewLine + "The database is not deleted. It is only removed from the list and can be added again by browsing its location, currently " + DB.Path,
				null, MessageIcon.Question, MessageOptions.OKCancel, MessageResult.Cancel, mOwnerVM) == MessageResult.OK)
			{
				// There is no reopen on this path. After removal, DB must not be used.
				mDatabasesService.RemoveDatabase(DB.Model);
				// => this vmdb is disposed
			}
			else if (wasOpen)
				DB.BeginOpen();
		}


		/// <summary>
		/// Import to this database from another database.
		/// </summary>
		/// <remarks>
		/// This just display an import/export dialog.
		/// Importing pre-selects the source database (if specified), and apparently the only 
		/// sensible source database to import to is the current one, so in reality this operation presents
		/// an UI for selecting the source(s) of what to import.
		/// </remarks>
		public async Task ImportInteractiveAsync(VMImageDB source)
		{
			// The dialog view model is disposed once the window has closed.
			using (VMDatabaseImportExport vm = new VMDatabaseImportExport(source, DB, mUIServices))
			{
				await mUIServices.Windows.Show(vm, mOwnerVM);
			}
		}

		/// <summary>
		/// Export from this database to another database.
		/// </summary>
		/// <remarks>
		/// This just display an import/export dialog (no source preselected).
		/// Importing pre-selects the source database (if specified), and apparently the only 
		/// sensible source database to import to is the current one, so in reality this operation presents
		/// an UI for selecting the source(s) of what to import.
		/// </remarks>
		public async Task ExportInteractiveAsync()
		{
			// This database is the source, and no destination is preselected.
			using (VMDatabaseImportExport vm = new VMDatabaseImportExport(DB, null, mUIServices))
			{
				await mUIServices.Windows.Show(vm, mOwnerVM);
			}
		}


		/// <summary>
		/// Display UI for attempting to find up-version experiments to make available in this database.
		/// </summary>
		/// <remarks>
		/// This is used to turn a database into one that might contain experiments found in a legacy-versio image database, 
		/// such as the one used by Hstudio™ (naturally this only applies if the current database
		/// is a new version database, not a legacy database - ideally we should verify that, and trigger this operation
		/// from the database for legacy versions).
		/// </remarks>
		public async Task FindExperimentsInteractiveAsync()
		{
			using (VMFindExperiments vm = new VMFindExperiments(DB, mUIServices))
			{
				await mUIServices.Windows.Show(vm, mOwnerVM);
			}
		}
		#endregion

		#region Utilities

		private bool EnsureClosed(out bool wasOpen)
		{
			// A database that is still opening counts as open. It is closed now and reopened later
			// by the callers.
			wasOpen = DB.IsOpen || DB.IsOpening;
			if (wasOpen) DB.Close();
			// IsOnline is checked after closing. If it is still online, another user of the
			// database holds it. The open state is then restored and false makes the caller abort
			// before any change.
			if (DB.Model.IsOnline)
			{
				mUIServices.MessageBoxes.Show("Database in use", "The database is currently in use." + Environment.NewLine + Environment.NewLine + "Please make sure to finish ongoing assays and close any open experiments or In-depth analyses before proceeding.", null, MessageIcon.Exclamation, mOwnerVM);
				if (wasOpen) DB.BeginOpen();
				return false;
			}
			return true;
		}


		private void VisitLocationInExplorerInteractive()
		{
			// The check comes first, so a missing folder produces a message instead of a silent
			// failure.
			if (!Directory.Exists(DB.Path))
			{
				mUIServices.MessageBoxes.Show("Folder missing", "The database folder \"" + DB.Path + "\" appears to be missing.", null, MessageIcon.Exclamation, mOwnerVM);
				return;
			}
			try
			{
				// Passing a folder path opens it in the shell's file explorer. Any launch failure
				// is swallowed.
				Process.Start(DB.Path);
			}
			catch { } // It is great that user can record this path, but it doesn't have to work on other machines
		}
		#endregion
	}
}
