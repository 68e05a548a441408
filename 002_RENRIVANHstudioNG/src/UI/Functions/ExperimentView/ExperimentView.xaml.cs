/*
 * Code-behind for the ExperimentView WPF user control; its constructor only calls
 * InitializeComponent to build the visual tree declared in XAML.
 */
using MahApps.Metro.Controls;
using RENRIVAN.HstudioNG.UI.Functions.ExperimentView;
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
	/// <summary>
	/// Interaction logic for ExperimentView.xaml
	/// </summary>
	public partial class ExperimentView : UserControl
    {
		public ExperimentView()
		{
			InitializeComponent();
		}
	}
}
