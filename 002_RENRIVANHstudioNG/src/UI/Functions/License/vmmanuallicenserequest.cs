/*
 * Drives an offline license exchange: the user saves a request file produced by the license
 * request, carries it to another machine, then loads the server's response file back. Each file
 * operation runs on a background task behind a job dialog and holds IsBusy while it runs, which
 * disables every command. AcceptCommand becomes usable only once a response has loaded. It sets
 * IsAccepted and closes the view, so the caller can check IsAccepted and then use ResponseText.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.License
{
	/// <summary>
	/// Enables generation of manual license request files to be carried over to a device with Internet access, and allows loading
	/// of the license server response file.
	/// </summary>
	public class VMManualLicenseRequest : VMView
	{
		// UI
		private IUIServices mUIServices;

		// Service
		private ILicenseRequest mRequest;
		/// <summary>
		/// Set only after a successful save, and no command's can-execute check reads it.
		/// </summary>
		private bool mRequestFileSaved;
		private bool mResponseFileLoaded;

		// View properties
		public bool RequestFileSaved
		{
			get { return mRequestFileSaved; }
			private set { SetProperty(ref mRequestFileSaved, value); }
		}
		public bool ResponseFileLoaded
		{
			get { return mResponseFileLoaded; }
			private set { SetProperty(ref mResponseFileLoaded, value); }
		}
		public string ResponseText { get; set; }

		// Accept or cancel
		public bool IsAccepted { get; set; }

		// View commands
		public ICommand SaveRequestFileCommand
		{
			get { return new RelayCommand(async (p) => await SaveRequestFileInteractiveAsync(), (p) => !IsBusy); }
		}

		public ICommand OpenResponseFileCommand
		{
			get { return new RelayCommand(async (p) => await OpenResponseFileInteractiveAsync(), (p) => !IsBusy); }
		}

		public ICommand AcceptCommand
		{
			get
			{
				// Accept needs a loaded response as well as not being busy, so the view cannot
				// close as accepted without response text.
				return new RelayCommand(
					(p) => { IsAccepted = true; CloseView(); },
					(p) => !IsBusy && ResponseFileLoaded);
			}
		}

		public ICommand CancelCommand
		{
			get
			{
				return new RelayCommand(
					(p) => { IsAccepted = false; CloseView(); },
					(p) => !IsBusy);
			}
		}

		public VMManualLicenseRequest(ILicenseRequest request, IUIServices uiServices)
		{
			mRequest = request;
			mUIServices = uiServices;
		}

		private async Task SaveRequestFileInteractiveAsync()
		{
			// Show dialog...
			string[] filters = { "HTML file|*.html" };
			string filePath = mUIServices.FileDialogs.ShowSaveDialog("Save request file", null, "request.html", filters, "html");
			// A null or empty path means the dialog was cancelled, and nothing is saved.
			if (string.IsNullOrEmpty(filePath))
			{
				return;
			}

			// Create job to save file in background
			Job job = new Job("Saving", false);
			job.Operation = "Saving file request...";
			mUIServices.JobDialogs.DialogFor(job).Show();

			try
			{
				// IsBusy is raised after the job dialog is shown and lowered in finally, so the
				// commands re-enable whether the save succeeds or throws.
				IsBusy = true;
				await (job.Task = Task.Run(() =>
				{
					mRequest.SaveManualRequestHtmlFile(filePath);
				}));

				// Enable ui
				RequestFileSaved = true;

				// Display message
				mUIServices.MessageBoxes.Show("File saved",
					"The request file was saved successfully." + Environment.NewLine + Environment.NewLine + "Now copy the file to another computer which has Internet access and run it there to retrieve the response file.",
					icon: MessageIcon.Information);
			}
			catch (Exception e)
			{
				App.LogException(e);
				mUIServices.MessageBoxes.Show("Error", "There was a problem saving the request file.", details: e.Message, icon: MessageIcon.Error);
			}
			finally
			{
				IsBusy = false;
			}
		}

		private async Task OpenResponseFileInteractiveAsync()
		{
			// Show dialog...
			string[] filters = { "XML file|*.xml" };
			string filePath = mUIServices.FileDialogs.ShowOpenDialog("Open response file", null, "response.xml", filters, "xml");
			// Cancelling the dialog returns before the reset below, so a response loaded earlier
			// stays in place.
			if (string.IsNullOrEmpty(filePath))
			{
				return;
			}

			// Create job to load file in background
			ResponseFileLoaded = false;
			// Together with the flag reset just above, this means a failed read leaves no stale
			// response text and keeps Accept disabled.
			ResponseText = null;
			Job<string> job = new Job<string>("Opening", false);
			job.Operation = "Opening response file...";
			mUIServices.JobDialogs.DialogFor(job).Show();

			try
			{
				IsBusy = true;
				// The whole file is read as text, and any exception from the read surfaces at this
				// await and goes to the catch, leaving ResponseFileLoaded false.
				string responseText = await (job.Task = Task.Run(() =>
				{
					return File.ReadAllText(filePath);
				}));
				ResponseText = responseText;
				ResponseFileLoaded = true;
			}
			catch (Exception e)
			{
				App.LogException(e);
				mUIServices.MessageBoxes.Show("Error", "There was a problem loading the response file.", details: e.Message, icon: MessageIcon.Error);
			}
			finally
			{
				IsBusy = false;
			}
		}
	}

}
