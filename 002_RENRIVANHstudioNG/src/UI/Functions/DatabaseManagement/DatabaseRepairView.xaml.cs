/*
 * Code-behind for a MahApps Metro window; its constructor builds the controls and bindings
 * declared in the matching XAML markup through InitializeComponent.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments;
using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
	/// <summary>
	/// Interaction logic for DatabaseRepairView.xaml
	/// </summary>
	public partial class DatabaseRepairView : MetroWindow
	{
		public DatabaseRepairView()
		{
			InitializeComponent();
		}

		private void Tree_Expanded(object sender, RoutedEventArgs e)
		{
		}
	}
}
