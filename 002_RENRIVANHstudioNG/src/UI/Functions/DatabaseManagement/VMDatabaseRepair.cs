using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
	/// <summary>
	/// View model for the repair page. It drives two repairers, one for missing images and one for
	/// missing database data, each with its own browse, validate and repair commands. Disposing it
	/// disposes both repairers.
	/// </summary>
	public class VMDatabaseRepair : VMView, IDisposable
    {
        #region Private fields

        private IUIServices mUIServices;
		public IDatabaseRepairer mMissingImagesRepairer;
		public IDatabaseRepairer mMissingDatabaseDataRepairer;

		public IDatabaseRepairer MissingImagesRepairer
		{
			get { return mMissingImagesRepairer; }
			set { SetProperty(ref mMissingImagesRepairer, value, nameof(MissingImagesRepairer)); }
		}

		public IDatabaseRepairer MissingDatabaseDataRepairer
		{
			get { return mMissingDatabaseDataRepairer; }
			set { SetProperty(ref mMissingDatabaseDataRepairer, value, nameof(MissingDatabaseDataRepairer)); }
		}

		#endregion Private fields

		#region Commands

		/// <summary>
		/// Displays open file dialog, filtered to show *.xml.
		/// </summary>
		public System.Windows.Input.ICommand BrowseMissingImagesCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					var filters = new[] {
						"App Suite experiment|*.xml|",
					};

					var path = mUIServices.FileDialogs.ShowOpenDialog(filters: filters);
					if (path != null)
					{
						MissingImagesRepairer.ExperimentFilePath = path;
					}
				});
			}
		}

		/// <summary>
		/// Validate if images are missing from the experiment and can be repaired
		/// </summary>
		public ICommand ValidateMissingImagesCommand
		{
			get
			{
				// The command stays disabled while any job runs here and until the repairer
				// reports that it can validate.
				return new RelayCommand(async p =>
				{
					await ValidateMissingImagesAsync();
				}, p => !IsBusy && MissingImagesRepairer.CanValidate);
			}
		}

		/// <summary>
		/// Repair missing image data by copying image from previous image, or removing image
		/// </summary>
		public ICommand RepairMissingImagesCommand
		{
			get
			{
				return new RelayCommand(async p =>
				{
					await RepairMissingImagesAsync();
				}, p => !IsBusy && MissingImagesRepairer.CanRepair);
			}
		}

		/// <summary>
		/// Displays open file dialog, filtered to show *.xml.
		/// </summary>
		public System.Windows.Input.ICommand BrowseMissingDatabaseDataCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					var filters = new[] {
						"App Suite experiment|*.xml",
					};

					var path = mUIServices.FileDialogs.ShowOpenDialog(filters: filters);
					if (path != null)
					{
						MissingDatabaseDataRepairer.ExperimentFilePath = path;
					}
				});
			}
		}

		/// <summary>
		/// Validate if database data is missing from the experiment and can be repaired
		/// </summary>
		public ICommand ValidateMissingDatabaseDataCommand
		{
			get
			{
				return new RelayCommand(async p =>
				{
					await ValidateMissingDatabaseDataAsync();
				}, p => !IsBusy && MissingDatabaseDataRepairer.CanValidate);
			}
		}

		/// <summary>
		/// Repair missing database data of the experiment
		/// </summary>
		public ICommand RepairMissingDatabaseDataCommand
		{
			get
			{
				return new RelayCommand(async p =>
				{
					await RepairMissingDatabaseDataAsync();
				}, p => !IsBusy && MissingDatabaseDataRepairer.CanRepair);
			}
		}

		#endregion Commands

		#region Constructors

		/// <summary>
		/// uiServices supplies the file dialogs, job dialogs and message boxes that every command
		/// uses. Both repairers are created here, so the commands have one to query from the start.
		/// </summary>
		public VMDatabaseRepair(IUIServices uiServices, Guid? checkInitialExperiment = null)
        {
            mUIServices = uiServices;


			MissingImagesRepairer = new MissingImagesRepairer();
			MissingDatabaseDataRepairer = new MissingDatabaseDataRepairer();
		}

		#endregion Constructors

		public void Dispose()
		{
			MissingDatabaseDataRepairer.Dispose();
			MissingImagesRepairer.Dispose();
		}



		/// <summary>
		/// Check the experiment for missing images.
		/// </summary>
		private async Task ValidateMissingImagesAsync()
		{
			// Repeats the can-execute guard so that a second call during a running job returns
			// without starting another.
			if (IsBusy)
			{
				return; //Ignore, there is an ongoing process
			}

			Job job = new Job("Validate missing images", true);
			// By passing a job to a job dialog we will get progress, status and cancellation of the job.
		try
			{
				IsBusy = true;
				// The dialog is shown before the work starts so it can report progress and offer
				// cancellation from the first step.
				mUIServices.JobDialogs.DialogFor(job, this).Show();

				bool isValid = false;
				// The work runs on a thread-pool thread to keep the UI responsive. The captured
				// result is read only after job.Task is awaited. If the task throws, the await
				// rethrows, no message is shown, and finally still clears IsBusy.
				job.Task = Task.Run(() => isValid = MissingImagesRepairer.Validate(job.Cancellation, job.ProgressReport));
				await job.Task;
				if(isValid)
				{
					// The count is read through the concrete MissingImagesRepairer type created in
					// the constructor.
					mUIServices.MessageBoxes.Show("Validation successful", $"Validation successful! {(MissingImagesRepairer as MissingImagesRepairer).MissingImagesCount} image(s) are missing and will be removed from the experiment if repaired.", null, MessageIcon.Information, this);
				}
				else
				{
					mUIServices.MessageBoxes.Show("Validation unsuccessful", "No missing images were found or the experiment file could not be read.", null, MessageIcon.Information, this);
				}
			}
			finally
			{
				// Cleared in finally so that a failed or cancelled job leaves the commands usable
				// again.
				IsBusy = false;
			}
		}

		private async Task RepairMissingImagesAsync()
		{
			if (IsBusy)
			{
				return; //Ignore, there is an ongoing process
			}

			Job job = new Job("Repair missing images", true);

			try
			{
				IsBusy = true;
				mUIServices.JobDialogs.DialogFor(job, this).Show();

				bool isRepaired = false;
				// Same pattern as validation: the result is read only after the awaited task
				// completes.
				job.Task = Task.Run(() => isRepaired = MissingImagesRepairer.Repair(job.Cancellation, job.ProgressReport));
				await job.Task;

				if(isRepaired)
				{
					mUIServices.MessageBoxes.Show("Repair successful", $"The repair was successful. The experiment should now be possible to open or export.", null, MessageIcon.Information, this);
				}
				else
				{
					mUIServices.MessageBoxes.Show("Repair failed", $"Unfortunately, the repair failed.", null, MessageIcon.Information, this);
				}
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Check the experiment for missing database data.
		/// </summary>
		private async Task ValidateMissingDatabaseDataAsync()
		{
			if (IsBusy)
			{
				return; //Ignore, there is an ongoing process
			}

			Job job = new Job("Validate missing database data", true);
			// By passing a job to a job dialog we will get progress, status and cancellation of the job.
			try
			{
				IsBusy = true;
				mUIServices.JobDialogs.DialogFor(job, this).Show();

				bool isValid = false;
				job.Task = Task.Run(() => isValid = MissingDatabaseDataRepairer.Validate(job.Cancellation, job.ProgressReport));
				await job.Task;
				if (isValid)
				{
					// The frame count is read through the concrete MissingDatabaseDataRepairer
					// type created in the constructor.
					mUIServices.MessageBoxes.Show("Validation successful", $"The validation found all {(MissingDatabaseDataRepairer as MissingDatabaseDataRepairer).FramesCount} frames of the experiment. Repairing will attempt to restore the database for the full experiment.", null, MessageIcon.Information, this);
				}
				else
				{
					mUIServices.MessageBoxes.Show("Validation unsuccessful", "The image and experiment data is not valid or does not match. Database can not be repaired.", null, MessageIcon.Information, this);
				}
			}
			finally
			{
				IsBusy = false;
			}
		}

		private async Task RepairMissingDatabaseDataAsync()
		{
			if (IsBusy)
			{
				return; //Ignore, there is an ongoing process
			}

			Job job = new Job("Repairing", true);

			try
			{
				IsBusy = true;
				mUIServices.JobDialogs.DialogFor(job, this).Show();

				bool isRepaired = false;
				// The result is read only after the awaited task completes. An exception skips
				// both messages.
				job.Task = Task.Run(() => isRepaired = MissingDatabaseDataRepairer.Repair(job.Cancellation, job.ProgressReport));
				await job.Task;

				if (isRepaired)
				{
					mUIServices.MessageBoxes.Show("Repair successful", $"The repair was successful. The experiment should now be possible to open.", null, MessageIcon.Information, this);
				}
				else
				{
					mUIServices.MessageBoxes.Show("Repair failed", $"Unfortunately, the repair failed.", null, MessageIcon.Information, this);
				}
			}
			finally
			{
				IsBusy = false;
			}
		}
	}
}
