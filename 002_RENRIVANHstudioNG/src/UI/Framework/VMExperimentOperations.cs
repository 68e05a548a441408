using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.Main;

namespace RENRIVAN.HstudioNG.UI.Framework
{
	/// <summary>
	/// Represents a class providing functions that interact with an experiment.
	/// </summary>
	public class VMExperimentOperations : VMBase
	{
		/// <summary>
		/// All three fields are set only in the constructor.
		/// </summary>
		private VMExperiment mExperiment;
		private IUIServices mUIServices;
		/// <summary>
		/// Passed as the owner of the dialogs opened here so that they are centred on the parent
		/// view.
		/// </summary>
		private object mOwnerVM;

		/// <summary>
		/// Returns a command that, when invoked, renames the experiment, displaying appropriate UI.
		/// </summary>
		public ICommand RenameCommand
		{
			get
			{
				// Each get returns a new command. Every command here shares the same CanExecute
				// rule: disabled while the experiment is ongoing or is of an unhandled type.
				return new RelayCommand(
					p => RenameInteractive(),
					p => !mExperiment.IsOngoing && !mExperiment.IsUnhandledExperimentType,
					"Rename",
					Icons.Icon(PackIconMaterialKind.Pencil),
					tooltip: "Rename the experiment");
			}
		}

		/// <summary>
		/// Returns a command that, when invoked, deletes the experiment, displaying appropriate UI.
		/// </summary>
		public ICommand DeleteCommand
		{
			get
			{
				return new RelayCommand(
					async p => await DeleteInteractiveAsync(),
					p => !mExperiment.IsOngoing && !mExperiment.IsUnhandledExperimentType,
					"Delete",
					Icons.Icon(PackIconFontAwesomeKind.TrashSolid),
					Brushes.DarkRed,
					"Delete the experiment including all images and results");
			}
		}

		/// <summary>
		/// Returns a command that, when invoked, recalculates the experiment storage size, displaying appropriate UI.
		/// </summary>
		public ICommand UpdateStorageSizeCommand
		{
			get
			{
				return new RelayCommand(
					async p => await UpdateStorageSizeInteractiveAsync(),
					p => !mExperiment.IsOngoing && !mExperiment.IsUnhandledExperimentType,
					"Refresh storage size",
					Icons.Icon(PackIconMaterialKind.Calculator),
					tooltip: "Updates the storage size calculation for the experiment");
			}
		}

		/// <summary>
		/// Returns a command that, when invoked, rewrites the storage to another file format trying to reduce the size.
		/// </summary>
		public ICommand ReduceSizeCommand
		{
			get
			{
				return new RelayCommand(
					async p => await CompressInteractiveAsync(),
					p => !mExperiment.IsOngoing && !mExperiment.IsUnhandledExperimentType,
					"Reduce size",
					Icons.Icon(PackIconFontAwesomeKind.ArrowCircleDownSolid),
					tooltip: "Attempts to rewrite images to new format");
			}
		}

		/// <summary>
		/// Returns a command that, when invoked, copies the experiment, displaying appropriate UI.
		/// </summary>
		public ICommand CopyCommand
		{
			get
			{
				return new RelayCommand(
					async p => await CopyInteractive(),
					p => !mExperiment.IsOngoing && !mExperiment.IsUnhandledExperimentType,
					"Copy",
					Icons.Icon(PackIconMaterialKind.ContentDuplicate),
					tooltip: "Create a copy of the experiment along with its results in the same database");
			}
		}

		/// <summary>
		/// Returns a command that, when invoked, exports the experiment, displaying appropriate UI.
		/// </summary>
		public ICommand ExportCommand
		{
			get
			{
				return new RelayCommand(
					async p => await ExportInteractiveAsync(),
					p => !mExperiment.IsOngoing && !mExperiment.IsUnhandledExperimentType,
					"Export",
					Icons.Icon(PackIconMaterialKind.Export),
					tooltip: "Export the experiment along with its results so that it can be analyzed on another computer");
			}
		}

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		/// <param name="experiment">Experiment to represent.</param>
		/// <param name="uiServices">UI services to use.</param>
		/// <param name="ownerVM">Parent ViewModel; used to center new modal dialog boxes that are open while the command executes.</param>
		public VMExperimentOperations(VMExperiment experiment, IUIServices uiServices, object ownerVM)
		{
			mExperiment = experiment;
			mUIServices = uiServices;
			mOwnerVM = ownerVM;
		}

		/// <summary>
		/// Prompts the user (interactively) for the new title of the experiment and then tries to rename it, showing
		/// any relevant error messages.
		/// </summary>
		public void RenameInteractive()
		{
			// Returns null to accept a name, otherwise the message to show. Names of 1 to 100
			// characters pass; a 101-character name is rejected.
			Func<string, string> validation = (n) =>
			{
				if (string.IsNullOrEmpty(n))
					return "The name cannot be empty";
				if (n.Length > 100)
					return "The name is too long";
				return null;
			};

			string newName = mUIServices.InputDialogs.Show("Rename experiment", "Enter new experiment name", mExperiment.Title, validation, mOwnerVM);

			// A null or empty result ends the method without touching the title or the storage.
			if (string.IsNullOrEmpty(newName))
				return;

			try
			{
				mExperiment.Title = newName;
				mExperiment.SaveToStorage();
			}
			catch (Exception ex)
			{
				App.LogException(ex);
				// This handler shows the full exception text, while the other operations show only
				// ex.Message.
				mUIServices.MessageBoxes.Show("Error", "There was a problem renaming the experiment.", ex.ToString(), MessageIcon.Error, mOwnerVM);
			}
		}

		/// <summary>
		/// Asks the user for confirmation and then tries to delete the experiment, showing any relevant UI (error messages, progress dialog).
		/// </summary>
		public async Task DeleteInteractiveAsync()
		{
			// Refuse early while the storage is open, before any confirmation, so the user is
			// never asked to approve a delete that cannot proceed.
			if (mExperiment.Model.Storage.IsOpen)
			{
				mUIServices.MessageBoxes.Show("Delete experiment", $"The experiment is currently in use.{Environment.NewLine}{Environment.NewLine}Please make sure to finish ongoing assays, close open experiments or In-depth analyses before proceeding.",
					null, MessageIcon.Warning, mOwnerVM);
				return;
			}

			// Cancel is the default result, so pressing Enter on this warning does not delete
			// anything.
			if (mUIServices.MessageBoxes.Show("Delete experiment", "This will delete the experiment from the database including all its images and results. Are you sure?",
				null, MessageIcon.Warning, MessageOptions.OKCancel, defaultResult: MessageResult.Cancel, owner: mOwnerVM)
				!= MessageResult.OK)
			{
				return;
			}

			var job = new Job("Deleting", true);

			try
			{
				// The delete runs on a thread pool thread while the job dialog shows progress; a
				// cancel through job.Cancellation surfaces as OperationCanceledException at the
				// await below.
				job.Task = Task.Run(() => ExperimentUtils.Delete(mExperiment.Model, job.Cancellation, job.ProgressReport));
				mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show();
				await job.Task;
			}
			catch (OperationCanceledException)
			{
				// A user cancel is not an error: nothing is logged and no message is shown.
				return;
			}
			catch (Exception ex)
			{
				App.LogException(ex);
				mUIServices.MessageBoxes.Show("Error", "A problem was encountered during the operation.", ex.Message, MessageIcon.Error, mOwnerVM);
			}
		}

		/// <summary>
		/// Recalculates the experiment storage size with UI.
		/// </summary>
		public async Task UpdateStorageSizeInteractiveAsync()
		{
			var job = new Job("Calculating", true);

			try
			{
				job.Task = Task.Run(() => ExperimentUtils.UpdateStorageSize(mExperiment.Model, job.Cancellation, new IntProgress(job.ProgressReport)));
				job.Operation = "Calculating size...";
				mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show(TimeSpan.FromMilliseconds(300.0));
				await job.Task;

				// Read after the await, so the message shows the value left by the recalculation
				// rather than the old one.
				mUIServices.MessageBoxes.Show("Experiment size", $"The storage size for the experiment is {mExperiment.StorageSizeString}.", icon: MessageIcon.Information, owner: mOwnerVM);
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				App.LogException(ex);
				mUIServices.MessageBoxes.Show("Error", "A problem was encountered during the operation.", ex.Message, icon: MessageIcon.Error, owner: mOwnerVM);
			}
		}


		/// <summary>
		/// Rewrites the storage to another format in an attempt to reduce the storage size.
		/// </summary>
		public async Task CompressInteractiveAsync()
		{
			var job = new Job("Compressing", true);

			try
			{
				// Read before the job starts so the final message can show the size both before
				// and after rewriting.
				var initialSizeString = mExperiment.StorageSizeString;
				job.Task = Task.Run(() => ExperimentUtils.CompressStorage(mExperiment.Model, job.Cancellation, new IntProgress(job.ProgressReport)));
				job.Operation = "Rewriting files...";
				mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show();
				await job.Task;

				mUIServices.MessageBoxes.Show("Experiment size", $"The storage size is now {mExperiment.StorageSizeString} (was {initialSizeString}).", icon: MessageIcon.Information, owner: mOwnerVM);
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				App.LogException(ex);
				mUIServices.MessageBoxes.Show("Error", "A problem was encountered during the operation.", ex.Message, icon: MessageIcon.Error, owner: mOwnerVM);
			}
		}

		/// <summary>
		/// Copies the experiment, displaying appropriate UI.
		/// </summary>
		/// <returns>The copied experiment.</returns>
		public async Task<Experiment> CopyInteractive()
		{
			// A separate VMImageDB is opened on the database that holds the experiment's storage;
			// the copy goes through this instance.
			var newVmDb = new VMImageDB(mExperiment.Model.Storage.Database);
			await newVmDb.OpenAsync();
			if (!newVmDb.IsOpen)
			{
				mUIServices.MessageBoxes.Show("Copy experiment", "Could not open the database.", null, icon: MessageIcon.Error);
				return null;
			}

			bool confirm = mUIServices.MessageBoxes.Show("Copy experiment", $"Would you like to create a copy of the experiment \"{mExperiment.Title}\"?", null, MessageIcon.Question, MessageOptions.OKCancel, defaultResult: MessageResult.OK, owner: mOwnerVM)
				== MessageResult.OK;

			if (!confirm)
			{
				newVmDb.Close();
				return null;
			}

			Experiment copiedExperiment = null;
			var job = new Job<Experiment>("Copying", true);
			try
			{
				var dbAccessor = ModelDatabaseLister.ListerForDatabase(newVmDb.Model);
				// The same accessor is both the lister and the destination argument, so the copy
				// is created in the experiment's own database.
				job.Task = Task.Run(() => dbAccessor.CopyExperiment(mExperiment.Model, dbAccessor, job.Cancellation, job.ProgressReport));
				mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show();
				copiedExperiment = await job.Task;
			}
			catch (OperationCanceledException)
			{
				return null;
			}
			catch (Exception ex)
			{
				App.LogException(ex);

				// A full disk gets its own message and returns at once; other failures fall
				// through to the generic message below.
				if (FileUtils.IsDiskFull(ex))
				{
					mUIServices.MessageBoxes.Show("Error", "There is no more space left on the device. The experiment could not be copied.", null, MessageIcon.Error, owner: mOwnerVM);
					return null;
				}

				mUIServices.MessageBoxes.Show("Error", "An error was encountered during the database operation.", ex.Message, MessageIcon.Error, owner: mOwnerVM);
			}
			finally
			{
				newVmDb.Close();
			}
			// Null after a refused confirmation, a cancel or a failed copy, because
			// copiedExperiment is only assigned when the job completes.
			return copiedExperiment;
		}

		/// <summary>
		/// Exports the experiment.
		/// </summary>
		public async Task ExportInteractiveAsync()
		{
			var newVmDb = new VMImageDB(mExperiment.Model.Storage.Database);
			await newVmDb.OpenAsync();
			if (!newVmDb.IsOpen)
			{
				mUIServices.MessageBoxes.Show("Export experiment", "Could not open the database.", null, icon: MessageIcon.Error);
				return;
			}

			// The window is awaited, so the import/export view model is disposed and the database
			// is closed only after the window finishes.
			using (var vm = new VMDatabaseImportExport(newVmDb, null, mUIServices, mExperiment.GUID))
				await mUIServices.Windows.Show(vm, mOwnerVM);

			newVmDb.Close();
		}

		/// <summary>
		/// Deletes the specified timepoints from all positions of the experiment.
		/// </summary>
		/// <param name="timepoints">Timepoints to be deleted.</param>
		public async Task DeleteTimepointsInteractiveAsync(IEnumerable<int> timepoints)
		{
			var job = new Job("Deleting", true);

			try
			{
				// If timepoints is a lazy sequence, it is evaluated on the worker thread, not on
				// the UI thread.
				job.Task = Task.Run(() => ExperimentUtils.DeleteTimepoints(
					mExperiment.Model, timepoints, job.Cancellation, job.ProgressReport));
				mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show();
				job.Operation = "Deleting timepoints";
				await job.Task;
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				App.LogException(ex);
				mUIServices.MessageBoxes.Show("Error", "A problem was encountered during the operation.", ex.Message, MessageIcon.Error, mOwnerVM);
			}
		}

		/// <summary>
		/// Deletes the specified positions from the experiment.
		/// </summary>
		/// <param name="positionIDs">IDs of positions to delete.</param>
		public async Task DeletePositionsInteractiveAsync(IEnumerable<int> positionIDs)
		{
			var job = new Job("Deleting", true);

			try
			{
				// As with timepoints, positionIDs is evaluated on the worker thread if it is a
				// lazy sequence.
				job.Task = Task.Run(() => ExperimentUtils.DeletePositions(
					mExperiment.Model, positionIDs, job.Cancellation, job.ProgressReport));
				mUIServices.JobDialogs.DialogFor(job, mOwnerVM).Show();
				job.Operation = "Deleting positions";
				await job.Task;
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				App.LogException(ex);
				mUIServices.MessageBoxes.Show("Error", "A problem was encountered during the operation.", ex.Message, MessageIcon.Error, mOwnerVM);
			}
		}

	}
}
