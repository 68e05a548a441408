/*
 * Handles the conditions-and-doses part of the experiment settings by wrapping the experiment's
 * ConditionsAndDoses in a VMConditionsDosesSetup, which is rebuilt whenever that property changes.
 * The setup's ConfirmModifyingSetup callback goes through ConfirmModifyingConditions. That method
 * warns once per edit about results built on the current setup and records that the conditions
 * were modified. The mHasModifiedConditions flag then drives OnSave, which asks before deleting
 * the counted results, and SaveAsync, which deletes every analysis that uses conditions and doses
 * before saving the experiment in the background. OnEdit resets both flags and creates a
 * conditions configuration if none exists.
 */
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.HstudioNG.UI.Functions.Experiments;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
	/// <summary>
	/// Component of 'Experiment Settings'
	/// </summary>
	public class VMSettingsBlockConditions : VMSettingsBlock
	{
		// Fields
		private bool mWarnModifyingConditions;
		/// <summary>
		/// Set by ConfirmModifyingConditions and cleared in OnEdit. Dependent analyses are gathered
		/// for deletion only while it is true.
		/// </summary>
		private bool mHasModifiedConditions;

		/// <summary>
		/// Disposed and replaced by CreateConditionsSetup. It is null when the experiment has no
		/// ConditionsAndDoses.
		/// </summary>
		private VMConditionsDosesSetup mConditionsSetup;

		// Properties
		public VMConditionsDosesSetup ConditionsSetup
		{
			get { return mConditionsSetup; }
			set { SetProperty(ref mConditionsSetup, value); }
		}

        /// <summary>
        /// A new RelayCommand is built on every get. It is enabled only while the experiment has no
        /// conditions config or an empty one, and running it starts editing.
        /// </summary>
        public ICommand AddConditionsConfigCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    BeginEdit();
                },
                p => !Experiment.HasConditionsAndDosesConfig || Experiment.ConditionsAndDoses.IsEmpty,
                    "Add conditions setup", 
                    Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.PlusCircle),
                    "Add conditions and doses setup to the experiment");
            }
        }

        // Constructor
        public VMSettingsBlockConditions(VMExperimentViewSettings main, IUIServices uiServices) : base(main, uiServices)
		{
			CreateConditionsSetup();
			// Subscribing here keeps ConditionsSetup in step when ConditionsAndDoses is later
			// replaced.
			Experiment.PropertyChanged += HandleExperimentPropertyChanged;
		}

		// Event handlers
		private void HandleExperimentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Changes to other properties are ignored, so the setup is rebuilt only when the
			// conditions object itself is swapped.
			if (e.PropertyName != nameof(VMExperiment.ConditionsAndDoses)) return;

			CreateConditionsSetup();
		}

		// VMSettingsBlock
		protected override void OnEdit()
		{
			// Re-arms the one-time warning and clears the modified flag, so each edit starts
			// fresh.
			mWarnModifyingConditions = true;
			mHasModifiedConditions = false;
			if (!Experiment.HasConditionsAndDosesConfig) Experiment.CreateConditionAndDoses();

			if (ConditionsSetup != null)
			{
				// Pushes the current frame positions from the experiment view into the existing
				// setup.
				ConditionsSetup.ExperimentFramePositions = MainView.ExperimentView.FramePositions;
			}
		}

		protected override bool OnSave()
		{
			if (mHasModifiedConditions)
			{
				// A null count makes the comparison below false, so no dialog is shown. With 3
				// results the user is asked about deleting 3, and any answer other than Yes
				// returns false.
				int? noOfResults = mMainView.GetNoOfResultsBasedOnConditions();

				if (noOfResults > 0 && mUIServices.MessageBoxes.Show("Delete results", "This will delete " + noOfResults + " result(s) due to modifications to conditions & doses setup. Note that the underlying experiment data and captured images will NOT be deleted." + System.Environment.NewLine + System.Environment.NewLine + "Are you sure you want to continue?", null, MessageIcon.Question, MessageOptions.YesNo, MessageResult.No) != MessageResult.Yes) return false;
			}

			return true;
		}

		protected override async System.Threading.Tasks.Task SaveAsync()
		{
			List<Analyses.VMAnalysisDocument> documents = new List<Analyses.VMAnalysisDocument>();

			if (mHasModifiedConditions)
			{
				// The list is built on the calling thread before Task.Run, so the background work
				// only touches the prepared list. Analyses that do not use conditions and doses
				// are kept.
				documents.AddRange(mMainView.GetExperimentAnalyses().Where(a => a.UsesConditionsAndDoses));
			}

			await System.Threading.Tasks.Task.Run(() =>
			{
				documents.ForEach(d => d.Delete());

				Experiment.SaveToStorage();
			});
		}

		private void CreateConditionsSetup()
		{
			// The previous setup is disposed before it is replaced.
			if (ConditionsSetup != null) ConditionsSetup.Dispose();

			if (Experiment.ConditionsAndDoses != null)
			{
				ConditionsSetup = new VMConditionsDosesSetup(Experiment.ConditionsAndDoses, Experiment.Vessel, this.mUIServices);
				ConditionsSetup.ExperimentFramePositions = MainView.ExperimentView.FramePositions;
			
				// Each new setup is given the confirmation callback.
				ConditionsSetup.ConfirmModifyingSetup += ConfirmModifyingConditions;
			}
			else
			{
				ConditionsSetup = null;
			}
		}

		private bool ConfirmModifyingConditions()
		{
			int? noOfResults = mMainView.GetNoOfResultsBasedOnConditions();

			// An unknown (null) count is treated like a positive one and warns with "There may be
			// results."; a count of 0 skips the dialog. For example, 1 gives "There is one result"
			// and 4 gives "There are 4 results".
			if ((!noOfResults.HasValue || noOfResults > 0) && mWarnModifyingConditions)
			{
				string warning = noOfResults.HasValue ? (noOfResults == 1 ? "There is one result" : "There are " + noOfResults + " results") + " based on the current conditions and doses setup. " : "There may be results. ";

				if (mUIServices.MessageBoxes.Show("Modifying conditions & doses", warning + "If you modify the setup, these results will need to be deleted. They can be recreated using 'Create new result', but any manual modifications will be lost." + System.Environment.NewLine + System.Environment.NewLine + "Are you sure you want to continue?", null, MessageIcon.Question, MessageOptions.YesNo, MessageResult.No) != MessageResult.Yes) return false;

				// After one Yes, further modifications in the same edit are accepted without
				// asking again.
				mWarnModifyingConditions = false;
			}

			// Reached whenever the change is allowed, including when no warning was needed.
			mHasModifiedConditions = true;

			return true;
		}
	}
}
