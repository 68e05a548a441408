using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView {
	/// <summary>
	/// Interaction logic for ExperimentSettingsView.xaml
	/// </summary>
	public partial class ExperimentSettingsView : UserControl {

		/// <summary>
		/// Builds the control tree from the XAML. The named controls exist only after this call.
		/// </summary>
		public ExperimentSettingsView() {
			this.InitializeComponent();
		}


	}
}
