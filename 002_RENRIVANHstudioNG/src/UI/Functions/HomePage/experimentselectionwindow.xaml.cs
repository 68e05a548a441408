/*
 * A Metro window whose whole layout comes from its XAML through InitializeComponent.
 */
using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	public partial class ExperimentSelectionWindow : MetroWindow
	{
		public ExperimentSelectionWindow()
		{
			this.InitializeComponent();
		}
	}
}
