/*
 * Treatment-list counterpart of the conditions settings block. It keeps a VMTreatmentSetup over
 * the experiment's TreatmentList, rebuilds it when that property changes, and passes modifications
 * through ConfirmModifyingTreatments. Treatments can also be generated from conditions and doses:
 * this first warns about overwriting existing treatments and then goes through the same
 * confirmation. Three flags reset in OnEdit carry state across one edit: whether to warn on
 * modifying, whether to warn on generating, and whether treatments were modified. The modified
 * flag makes OnSave ask before deleting results and makes SaveAsync delete every analysis that
 * uses treatments before saving the experiment.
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
	public class VMSettingsBlockTreatments : VMSettingsBlock
    {
        // Fields
        private bool mWarnModifyingTreatments;
        /// <summary>
        /// Cleared once the user accepts the overwrite dialog, so repeated generation in one edit
        /// asks only once.
        /// </summary>
        private bool mWarnGenerateTreatments;
        /// <summary>
        /// Set once a treatment change is confirmed; OnSave and SaveAsync read it.
        /// </summary>
        private bool mHasModifiedTreatments;

		/// <summary>
		/// Replaced by CreateTreatmentSetup. It is null when the experiment has no treatment
		/// config.
		/// </summary>
		private VMTreatmentSetup mTreatmentSetup;

		// Properties
		public VMTreatmentSetup TreatmentSetup
		{
			get { return mTreatmentSetup; }
			set { SetProperty(ref mTreatmentSetup, value); }
		}

        /// <summary>
        /// Rebuilt on each get. It is enabled only when there is no treatment config or the list is
        /// empty, and running it starts editing.
        /// </summary>
        public ICommand AddTreatmentConfigCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    BeginEdit();
                },
                p => !Experiment.HasTreatmentConfig || Experiment.TreatmentList.IsEmpty,
                    "Add treatment setup",
                    Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.PlusCircle),
                    "Add treatment setup to the experiment");
            }
        }

        /// <summary>
        /// Enabled only while the experiment has conditions to generate from.
        /// </summary>
        public ICommand GenerateTreatmentsFromConditionsCommand
        {
            get
            {
                return new RelayCommand(p => GenerateTreatmentsFromConditions(),
                p => Experiment.HasConditions,
                    "Generate treatments",
                    Icons.Icon(MahApps.Metro.IconPacks.PackIconModernKind.Cog),
                    "Generate treatments from the conditions and doses",
                    () => Experiment.HasConditions);
            }
        }

        // Constructor
        public VMSettingsBlockTreatments(VMExperimentViewSettings main, IUIServices uiServices) : base(main, uiServices)
        {
            CreateTreatmentSetup();
            Experiment.PropertyChanged += HandleExperimentPropertyChanged;
        }

		// VMSettingsBlock
		protected override void OnEdit()
		{
			mWarnModifyingTreatments = true;
            mWarnGenerateTreatments = true;
            mHasModifiedTreatments = false;
			// Makes sure a treatment list exists to edit. The setup's frame positions are then
			// taken from MainView.FramePositions.
			if (!Experiment.HasTreatmentConfig) Experiment.CreateTreatmentList();

			if (TreatmentSetup != null) TreatmentSetup.ExperimentFramePositions = MainView.FramePositions;
		}

		protected override bool OnSave()
		{
			if (mHasModifiedTreatments)
			{
                int? noOfResults = mMainView.GetNoOfResultsBasedOnTreatments();

                // A null or zero count skips the prompt; declining returns false.
                if (noOfResults > 0 && mUIServices.MessageBoxes.Show("Delete results", "This will delete " + noOfResults + " result(s) due to modifications to treatments. Note that the underlying experiment data and captured images will NOT be deleted." + System.Environment.NewLine + System.Environment.NewLine + "Are you sure you want to continue?", null, MessageIcon.Question, MessageOptions.YesNo, MessageResult.No) != MessageResult.Yes) return false;
			}

			return true;
		}

		protected override async System.Threading.Tasks.Task SaveAsync()
        {
            List<VMAnalysisDocument> documents = new List<VMAnalysisDocument>();

            if (mHasModifiedTreatments)
            {
                // Gathered before the background task. Only analyses flagged UsesTreatments are
                // deleted, so an analysis that does not use treatments is kept.
                documents.AddRange(mMainView.GetExperimentAnalyses().Where(a => a.UsesTreatments));
            }

            await System.Threading.Tasks.Task.Run(() =>
            {
                documents.ForEach(d => d.Delete());

				Experiment.SaveToStorage();
			});
		}

        private void HandleExperimentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(VMExperiment.TreatmentList)) return;

			CreateTreatmentSetup();
		}

		private void CreateTreatmentSetup()
		{
			// Depends on HasTreatmentConfig rather than a null check of TreatmentList.
			if (Experiment.HasTreatmentConfig)
			{
				TreatmentSetup = new VMTreatmentSetup(Experiment.TreatmentList, Experiment.Vessel, mUIServices, false, true);
				TreatmentSetup.ExperimentFramePositions = MainView.ExperimentView.FramePositions;

				TreatmentSetup.ConfirmModifyingSetup += ConfirmModifyingTreatments;
			}
			else
			{
				TreatmentSetup = null;
			}
		}

        private void GenerateTreatmentsFromConditions()
        {
            // The overwrite prompt appears only if treatments already exist and the prompt has not
            // been accepted in this edit; it uses an error icon.
            if (Experiment.HasTreatments && mWarnGenerateTreatments)
			{
                if (mUIServices.MessageBoxes.Show("Generate treatments", "This will overwrite the current treatment list. " + System.Environment.NewLine + System.Environment.NewLine + "Are you sure you want to continue?", null, MessageIcon.Error, MessageOptions.YesNo, MessageResult.No) != MessageResult.Yes) return;
				mWarnGenerateTreatments = false;
			}
				
			// Generating counts as a modification, so the results-based warning runs and the
			// modified flag is set before anything is overwritten.
			if (!ConfirmModifyingTreatments()) return;
           
			Experiment.GenerateTreatmentsSetupFromConditions();
        }

        private bool ConfirmModifyingTreatments()
        {
            // With no existing treatments there is nothing to warn about, so the modification
            // warning is switched off for the rest of the edit.
            if (!Experiment.HasTreatments) mWarnModifyingTreatments = false;

            int? noOfResults = mMainView.GetNoOfResultsBasedOnTreatments();

            // A null count warns with "There may be results."; 0 skips the dialog; 2 gives "There
            // are 2 results".
            if ((!noOfResults.HasValue || noOfResults > 0) && mWarnModifyingTreatments)
            {
                string warning = noOfResults.HasValue ? (noOfResults == 1 ? "There is one result" : "There are " + noOfResults + " results") + " based on the current treatment setup. " : "There may be results. ";
                
                if (mUIServices.MessageBoxes.Show("Modifying treatments", warning + "If you modify the treatments, these results will need to be deleted. They can be recreated using 'Create new result', but any manual modifications will be lost." + System.Environment.NewLine + System.Environment.NewLine + "Are you sure you want to continue?", null, MessageIcon.Question, MessageOptions.YesNo, MessageResult.No) != MessageResult.Yes) return false;
               
				// One acceptance covers later modifications in this edit.
				mWarnModifyingTreatments = false;
            }

            mHasModifiedTreatments = true;

            return true;
        }
	}
}
