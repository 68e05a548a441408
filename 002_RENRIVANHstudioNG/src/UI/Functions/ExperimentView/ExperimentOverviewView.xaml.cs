/*
 * Code-behind for a WPF user control whose constructor only loads the content declared in its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
	/// <summary>
	/// Interaction logic for ExperimentOverviewView.xaml
	/// </summary>
	public partial class ExperimentOverviewView : UserControl
	{
		public ExperimentOverviewView()
		{
			InitializeComponent();
		}
	}
}
