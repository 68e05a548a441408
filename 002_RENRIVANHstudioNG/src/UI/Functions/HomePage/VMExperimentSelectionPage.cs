using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.HstudioNG.UI.Functions.Experiments;
using RENRIVAN.HstudioNG.Main;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	/// <summary>
	/// View model for displaying and performing selection of a (new or existing) experiment to perform an assay on.
	/// </summary>
	/// <seealso cref="RENRIVAN.UIBase.VMViewPage" />
	/// <seealso cref="System.IDisposable" />
	internal class VMExperimentSelectionPage : VMViewPage, IDisposable
	{
		private IExperimentStore mExperimentStore;
		private CancellationTokenSource mRefreshCancellation;
		private IUIServices mUIServices;
		private AssayType mAssayType;
		private VMAssayHost mAssayHost;
		private ObservableCollection<VMExperiment> mExperiments;
		private VMExperiment mSelectedExperiment;
		private bool mLoadingExperiment;
		private bool mRegeneratePositions; // Configure user choice for whether to regenerate well position shuffling for the focus ring.

		/// <summary>
		/// List of data about each available experiment in an observable collection,
		/// bound to the main page ListView
		/// </summary>
		public ObservableCollection<VMExperiment> Experiments
		{
			get { return mExperiments; }
			set
			{
				// HasExperiments and HasNoExperiments depend on both Experiments and
				// LoadingExperiments, so both setters re-raise both.
				if (SetProperty(ref mExperiments, value))
				{
					NotifyPropertyChanged("HasExperiments");
					NotifyPropertyChanged("HasNoExperiments");
				}
			}
		}

		/// <summary>
		/// The currently selected experiment from the ListView
		/// </summary>
		public VMExperiment SelectedExperiment
		{
			get { return mSelectedExperiment; }
			set
			{
				SetProperty(ref mSelectedExperiment, value);
				NotifyPropertyChanged("HasValidSelection");
			}
		}

		/// <summary>
		/// Whether the currently selected experiment is valid, or a new experiment will be created
		/// </summary>
		public bool HasValidSelection
		{
			get { return SelectedExperiment != null; }
		}

		/// <summary>
		/// Is there at least 1 experiment selectable?
		/// </summary>
		public bool HasExperiments
		{
			// Both this and HasNoExperiments are false while loading, so neither the list nor the
			// empty message shows during a load.
			get { return Experiments.Any() && !LoadingExperiments; }
		}

		/// <summary>
		/// Is there at least no experiments selectable?
		/// </summary>
		public bool HasNoExperiments
		{
			get { return !Experiments.Any() && !LoadingExperiments; }
		}

		/// <summary>
		/// Are the selectable experiments loading?
		/// </summary>
		public bool LoadingExperiments
		{
			get { return mLoadingExperiment; }
			set
			{
				if (SetProperty(ref mLoadingExperiment, value))
				{
					NotifyPropertyChanged("HasExperiments");
					NotifyPropertyChanged("HasNoExperiments");
				}
			}
		}

		/// <summary>
		/// Entry point to begin the assay setup.
		/// </summary>
		public ICommand StartSetupCommand
		{
			get
			{
				// The view closes only after the assay host has finished StartAssayAsync.
				return new RelayCommand(
					async p => { await this.StartSetup(); this.CloseView(); });
			}
		}

		/// <summary>
		/// Configure user choice for whether to regenerate well position shuffling for the focus ring.
		/// </summary>
		public bool RegeneratePositions
		{
			get { return mRegeneratePositions; }
			set { SetProperty(ref mRegeneratePositions, value); }
		}

		public VMExperimentSelectionPage(VMAssayHost assayHost, AssayType type, IExperimentStore experimentStore, IUIServices uiServices)
		{
			// Starts with an empty collection and loading set to true, so the bindings are valid
			// before the first refresh completes.
			Experiments = new ObservableCollection<VMExperiment>();
			this.LoadingExperiments = true;
			mRegeneratePositions = false;

			mExperimentStore = experimentStore;
			mUIServices = uiServices;
			mAssayType = type;
			mAssayHost = assayHost;

			// Not awaited, so the constructor returns while loading continues. RefreshListAsync
			// handles its own errors and clears the loading flag.
			RefreshListAsync();
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Begins a task of fetching the list of all available experiments, and populating the Experiment list, with the
		/// most recent on top.
		/// </summary>
		private async Task RefreshListAsync()
		{
			mRefreshCancellation = new CancellationTokenSource();
			var cancel = mRefreshCancellation.Token;

			try
			{

				// Repeats until the store no longer reports NeedRefresh; one Refresh call may not
				// be enough. Each pass runs off the UI thread, with the token checked before each
				// pass.
				while (mExperimentStore.NeedRefresh)
				{
					cancel.ThrowIfCancellationRequested();

					// Refresh experiments list in background task
					await Task.Run(() =>
					{
						mExperimentStore.Refresh(cancel);
					});
				}

				// Build view model for all data entries, most recent on top
				ResetExperiments();
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception e)
			{
				// Log unexpected exception and display error page
				App.LogException(e);

				// On failure the list stays empty, so HasNoExperiments becomes true once loading
				// is cleared.
				mUIServices.MessageBoxes.Show("Load experiments", "An error was encountered when loading experiment list.", e.Message, MessageIcon.Warning);
			}
			finally
			{
				mRefreshCancellation = null;
				this.LoadingExperiments = false;
			}
		}
		private void ResetExperiments()
		{
			// Build view model for all data entries, most recent on top.
			// If starting general capture, display all experiments
			// Otherwise only display experiments of the selected assay type
			if (mAssayType == AssayType.GeneralCapture)
			{
				// GeneralCapture lists experiments of every assay type; other types see only their
				// own. Both lists are newest first by Date. Replacing the collection, rather than
				// changing it, makes the setter raise the has/no-experiments properties.
				this.Experiments = new ObservableCollection<VMExperiment>(mExperimentStore.Experiments
					.OrderByDescending(e => e.Date).Select(e => new VMExperiment(e)));
			}
			else
			{
				this.Experiments = new ObservableCollection<VMExperiment>(
					from e in mExperimentStore.Experiments
					where e.AssayType == mAssayType
					orderby e.Date descending
					select new VMExperiment(e));
			}
		}

		/// <summary>
		/// Passes the user's regenerate-positions choice along with the selected experiment.
		/// </summary>
		private async Task StartSetup()
		{
			// Start assay...
			await mAssayHost.StartAssayAsync(mAssayType, mSelectedExperiment, mRegeneratePositions);
		}
	}
}
