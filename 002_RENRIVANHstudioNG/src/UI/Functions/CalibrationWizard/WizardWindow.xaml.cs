using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.CalibrationWizard
{
    /// <summary>
    /// The window of the instrument wizards (calibration, laser calibration, objective cleaning).
    /// </summary>
    public partial class WizardWindow : MetroWindow
    {
        public WizardWindow()
        {
            InitializeComponent();
        }
    }
}
