using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.License
{
	/// <summary>
	/// View model for displaying if the software is activated or not, and for prompting the user to enter credentials
	/// to activate the software.
	/// 
	/// Individual VMView object for each associated LicenseManagerDialog.
	/// </summary>
	public class VMLicenseManager : VMView, IDisposable
	{
		/// <summary>
		/// One instance per LicenseManagerDialog; Dispose must be called when the dialog closes, or
		/// the license service keeps this view model alive through its PropertyChanged
		/// subscription.
		/// </summary>
		private ILicenseService mLicenseService;
		private IApplicationRegistry mAppRegistry;
		private IUIServices mUIServices;
		private VMLicenseCredentials mCredentialsInput;

		/// <summary>
		/// The static properties describing the current license status.
		/// </summary>
		public bool IsNotInitialized => mLicenseService.LicenseStatus == LicenseStatuses.NotInitialized;

		public bool IsNotActivated => mLicenseService.LicenseStatus == LicenseStatuses.NotActivated;

		public bool IsInvalid => mLicenseService.LicenseStatus == LicenseStatuses.Invalid;

		public bool IsExpired => mLicenseService.LicenseStatus == LicenseStatuses.Expired;

		public bool IsActivated => mLicenseService.LicenseStatus == LicenseStatuses.Activated;

		/// <summary>
		/// Properties from the current license file. These will be empty if there is no license activated.
		/// </summary>
		public string LicensedTo => mLicenseService.LicensedTo;

		public string LicenseID => mLicenseService.LicenseID;

		public string LicenseOption => mLicenseService.LicenseOption;

		public bool IsTimeLimited => mLicenseService.IsTimeLimited;

		/// <summary>
		/// True only for an active license with a time limit, so an expired or not-activated
		/// time-limited license does not show a countdown.
		/// </summary>
		public bool IsActivatedTimeLimited => IsActivated && IsTimeLimited;

		public int TimeLeftDays => GetTimeLeftDays();

		public string TimeLeftString => GetTimeLeftString();

		public string IncludedApplicationsString => GetIncludedApplicationsString();

		/// <summary>
		/// Other misc. license properties.
		/// </summary>
		public bool ServerAvailable => mLicenseService.LicenseServerAvailable;

		/// <summary>
		/// Formatted with the current culture's short date and short time, joined by one space.
		/// </summary>
		public string LastRefreshDateString => mLicenseService.LastRefresh.ToShortDateString() + " " + mLicenseService.LastRefresh.ToShortTimeString();

		/// <summary>
		/// Commands for performing license management actions.
		/// </summary>
		public ICommand ActivateCommand
		{
			get
			{
				// A new RelayCommand is built on every get. CanExecute is !IsBusy, so all four
				// license commands are disabled while RunRequest is running.
				return new RelayCommand(
					async (p) => await ActivateAsync(),
					(p) => !IsBusy,
					"Activate...", Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.LockOpenVariant),
					"Activate the software on this computer");
			}
		}

		public ICommand ReactivateCommand
		{
			get
			{
				// Uses the same ActivateAsync as ActivateCommand; only the label and tooltip
				// differ.
				return new RelayCommand(
					async (p) => await ActivateAsync(),
					(p) => !IsBusy,
					"Re-activate...", Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.LockOpenVariant),
					"Lets you activate the software again using a different license");
			}
		}

		public ICommand RefreshCommand
		{
			get
			{
				return new RelayCommand(
					async (p) => await RefreshAsync(),
					(p) => !IsBusy,
					"Refresh...", Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.RefreshCircle),
					"Refreshes the license, to e.g. gain access to newly purchased applications or features.");
			}
		}

		public ICommand ReturnCommand
		{
			get
			{
				return new RelayCommand(
					async (p) => await ReturnAsync(),
					(p) => !IsBusy,
					"Return license...", Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.LockReset),
					"Lets you return the license so that you can activate it on another computer.");
			}
		}

		public VMLicenseManager(ILicenseService licenseService, IApplicationRegistry appRegistry, IUIServices uiServices)
		{
			mLicenseService = licenseService;
			mAppRegistry = appRegistry;
			mUIServices = uiServices;

			// Notify UI if license state changes.
			mLicenseService.PropertyChanged += HandleLicenseServicePropertyChanged;
		}

		public void Dispose()
		{
			// Unsubscribe from license service changes.
			mLicenseService.PropertyChanged -= HandleLicenseServicePropertyChanged;
		}

		private async Task ActivateAsync()
		{
			// Create credential input view model, if not already created
			if (mCredentialsInput == null)
			{
				// Created once and reused on later activations, so earlier input stays in the
				// dialog. The current license ID is pre-filled unless the status is NotActivated,
				// and only when this view model is first created.
				mCredentialsInput = new VMLicenseCredentials(mUIServices,
					mLicenseService.LicenseStatus != LicenseStatuses.NotActivated ? mLicenseService.LicenseID : null);
				mCredentialsInput.ViewTitle = "Activate software";
				mCredentialsInput.AcceptText = "Activate";
			}

			// Show credential input dialog
			mCredentialsInput.IsAccepted = false;
			// IsAccepted is reset before every show because the reused view model keeps the value
			// from the previous attempt; without the reset, a cancelled dialog would count as
			// accepted.
			await mUIServices.Windows.Show(mCredentialsInput);

			// If dialog was not accepted, return
			if (!mCredentialsInput.IsAccepted)
			{
				return;
			}

			// If the user isn't changing the activation, there is no point in performing activation.
			if ((mCredentialsInput.User == mLicenseService.LicenseID) && (mLicenseService.LicenseStatus != LicenseStatuses.NotActivated))
			{
				// Any status other than NotActivated counts as already activated here, including
				// Expired and Invalid, so the same ID in those states also asks for confirmation.
				if (mUIServices.MessageBoxes.Show("Activate again",
					"The license is already activated on this computer. Are you sure you want to activate again?",
					icon: MessageIcon.Warning, options: MessageOptions.OkCancel) != MessageResult.Ok)
				{
					return;
				}
			}

			// Perform the request...
			ILicenseError response = await RunRequest(mLicenseService.Activate(mCredentialsInput.User, mCredentialsInput.Password), "Activate software");
			// Null means RunRequest has already shown an error, or the user cancelled the manual
			// exchange, so no further message is shown.
			if (response == null)
			{
				return; // Error or aborted
			}

			// Display result
			if (response.Error == LicenseErrors.None)
			{
				mUIServices.MessageBoxes.Show("Success", "The license was successfully activated.", icon: MessageIcon.Information);
			}
			else if (response.Error == LicenseErrors.InvalidCredentials)
			{
				mUIServices.MessageBoxes.Show("Request failed", "The license ID and/or password was incorrect.", icon: MessageIcon.Error);
			}
			else if (response.Error == LicenseErrors.NoRemainingActivations)
			{
				mUIServices.MessageBoxes.Show("Request failed",
					"There are no remaining activations for the license." + Environment.NewLine + Environment.NewLine +
					"If you want to activate the software on a new computer you need to return the license from another computer first.",
					icon: MessageIcon.Error);
			}
			else
			{
				// The service message is appended after a blank line only when it is non-empty.
				mUIServices.MessageBoxes.Show("Request failed",
					"The activation could not be performed." +
					(!string.IsNullOrEmpty(response.Message) ? Environment.NewLine + Environment.NewLine + response.Message : ""),
					icon: MessageIcon.Error);
			}
		}

		private async Task RefreshAsync()
		{
			// Perform the request...
			ILicenseError response = await RunRequest(mLicenseService.RefreshLicense(), "Refresh license");
			if (response == null)
			{
				return; // Error or aborted
			}

			// Display result
			if (response.Error == LicenseErrors.None)
			{
				// A successful refresh that leaves a status other than Activated shows no message;
				// the bound status properties update through PropertyChanged.
				if (mLicenseService.LicenseStatus
					== LicenseStatuses.Activated)
				{
					mUIServices.MessageBoxes.Show("Success", "The license was successfully refreshed.", icon: MessageIcon.Information);
				}
			}
			else if (response.Error == LicenseErrors.InvalidAtRefresh)
			{
				mUIServices.MessageBoxes.Show("Request failed", "The license was invalid and has been deleted. Please activate the software again.", icon: MessageIcon.Error);
			}
			else
			{
				mUIServices.MessageBoxes.Show("Request failed",
					"The license could not be refreshed." +
					(!string.IsNullOrEmpty(response.Message) ? Environment.NewLine + Environment.NewLine + response.Message : ""),
					icon: MessageIcon.Error);
			}
		}

		private async Task ReturnAsync()
		{
			// Confirm...
			if (mUIServices.MessageBoxes.Show("Return license",
				"Are you sure you want to return the license?" + Environment.NewLine + Environment.NewLine +
				"The license will become available for activation on another computer. You will no longer be able to use the software on this computer.",
				icon: MessageIcon.Warning, options: MessageOptions.OkCancel) != MessageResult.Ok)
			{
				return;
			}

			// Perform the request...
			ILicenseError response = await RunRequest(mLicenseService.ReturnLicense(), "Return license");
			if (response == null)
			{
				return; // Error or aborted
			}

			// Display result
			if (response.Error == LicenseErrors.None)
			{
				mUIServices.MessageBoxes.Show("Success", "The license was returned successfully." + Environment.NewLine + Environment.NewLine + "You can now activate it on another computer.", icon: MessageIcon.Information);
				return;
			}
			else if (response.Error == LicenseErrors.InvalidAtRefresh)
			{
				mUIServices.MessageBoxes.Show("Request failed", "The license was invalid and has been deleted. Please activate the software again.", icon: MessageIcon.Error);
			}
			else
			{
				mUIServices.MessageBoxes.Show("Request failed",
					"The license could not be returned." +
					(!string.IsNullOrEmpty(response.Message) ? Environment.NewLine + Environment.NewLine + response.Message : ""),
					icon: MessageIcon.Error);
			}
		}

		/// <summary>
		/// Helper method to perform a license management request as described by ILicenseRequest. The task displays a job dialog,
		/// but the task does not provide any progress indication by itself.
		/// </summary>
		private async Task<ILicenseError> RunRequest(ILicenseRequest request, string title)
		{
			// Indicate that the licensing request is ongoing
			IsBusy = true;

			// The request is tried online first. On ServerNotAvailable, the same request object
			// drives the manual file exchange, so the saved request file and the loaded response
			// belong to one request.
			try
			{
				// Perform job...
				ILicenseError result = await RunRequestJob(() => request.ProcessOnline(), title);

				// Handle manual operation (this is assumed if license service says server is not available).
				if (result.Error == LicenseErrors.ServerNotAvailable)
				{
					// Display manual response dialog...
					VMManualLicenseRequest manual = new VMManualLicenseRequest(request, mUIServices);
					await mUIServices.Windows.Show(manual);
					if (!manual.IsAccepted)
					{
						return null; // User aborted manual process...
					}

					// Final result of manual operation...
					result = await RunRequestJob(() => request.ProcessManualResponse(manual.ResponseText), title);
				}

				return result;
			}
			catch (Exception e)
			{
				// Display error...
				App.LogException(e);
				// Exceptions from the online step and the manual step both end here. Callers get
				// null and show nothing more. IsBusy is cleared in finally on every path.
				mUIServices.MessageBoxes.Show("Error", "An unexpected error occurred during the request.", details: e.Message, icon: MessageIcon.Error);

				return null;
			}
			finally
			{
				// Indicate that the request is finished
				IsBusy = false;
			}
		}

		/// <summary>
		/// The work starts only after the job dialog is shown. It runs on the thread pool, and
		/// job.Task is assigned so the dialog can follow it. The method waits for the dialog to
		/// close, so any following message box appears after the dialog is gone.
		/// </summary>
		private async Task<ILicenseError> RunRequestJob(Func<ILicenseError> task, string title)
		{
			// Create a job to communicate with the user
			Job<ILicenseError> job = new Job<ILicenseError>(title, false);
			job.Operation = "Processing request..."; // Always show the same message, this gives the user a static message to look at, to avoid distraction from the indeterminate progress bar.

			// Show the job, getting the job's dialog control
			IJobDialogControl dlg = this.mUIServices.JobDialogs.DialogFor(job).Show();
			await dlg.WhenShown();

			// Give the job to the license service and run it
			ILicenseError error = await (job.Task = Task.Run(task));

			// Close job dialog...
			await dlg.WhenClosed();

			return error;
		}
		/// <summary>
		/// Most properties here derive from the service, so any service change re-raises all of
		/// them.
		/// </summary>
		private void HandleLicenseServicePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Forward property changes
			this.NotifyAllPropertiesChanged();
		}

		/// <summary>
		/// Number of days left until the license expires, or 0 if already expired.
		/// </summary>
		private int GetTimeLeftDays()
		{
			// If expires at date is in future            
			if (mLicenseService.ExpiresAt > DateTime.Now)
			{
				// Round to days
				return (int)Math.Round((mLicenseService.ExpiresAt - DateTime.Now.Date).TotalDays, 0);
			}

			// Already expired
			return 0;
		}

		/// <summary>
		/// Text describing the number of days left until the license expires.
		/// </summary>
		private string GetTimeLeftString()
		{
			// GetTimeLeftDays measures from midnight today and rounds. For example, an expiry at
			// 18:00 three days ahead gives 3.75, shown as "4 day(s)". An expiry already passed
			// shows "0 day(s)".
			return GetTimeLeftDays().ToString() + " day(s)";
		}

		private string GetIncludedApplicationsString()
		{
			// Only applications with status Licensed are listed, in registry order.
			string value = string.Join(", ", mAppRegistry.Applications
				.Where(a => a.LicenseStatus == AppLicenceStatus.Licensed)
				.Select(a => a.Name));

			if (!string.IsNullOrEmpty(value))
			{
				return value;
			}
			else
			{
				// Shown when no application is licensed, including when the registry is empty.
				return "<No applications>";
			}
		}
	}
}
