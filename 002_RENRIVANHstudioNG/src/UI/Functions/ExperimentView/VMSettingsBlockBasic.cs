/*
 * Basic experiment settings block: it checks that the title is not blank, trims the description
 * and cell type, and then saves the experiment on a background task.
 */
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.Threading.Tasks;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
	public class VMSettingsBlockBasic : VMSettingsBlock
    {
		public VMSettingsBlockBasic(VMExperimentViewSettings main, IUIServices uIServices) : base(main, uIServices)
        {

        }

        // VMSettingsBlock
        protected override bool OnSave()
		{
			// A blank or whitespace-only title shows a warning and returns false, so nothing is
			// trimmed.
			if (string.IsNullOrWhiteSpace(Experiment.Title))
			{
				mUIServices.MessageBoxes.Show("Experiment name", "The experiment name cannot be empty.", null, MessageIcon.Warning, this);
				return false;
			}

            // Do some trimming of white space
            Experiment.Description = Experiment.Description.Trim();
			Experiment.CellType = Experiment.CellType.Trim();
            
            return true;
		}

		protected override Task SaveAsync()
		{
			// The save runs on a thread-pool thread through Task.Run, so the caller can await it.
			return Task.Run(() => Experiment.SaveToStorage());
		}
	}
}
