/*
 * Code-behind for a user control whose one handler lets a double-click on a border rename the
 * bound analysis.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	/// <summary>
	/// Interaction logic for AnalyzeMain.xaml
	/// </summary>
	public partial class AnalyzeMain : UserControl
	{
		public AnalyzeMain()
		{
			InitializeComponent();
		}

		private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2)
			{
				// Marking the event handled stops the double-click from bubbling to parent
				// elements.
				e.Handled = true;
				(((sender as FrameworkElement).DataContext as VMDataAnalysis))
					.ChangeNameCommand.Execute(null);
			}
		}
	}
}
