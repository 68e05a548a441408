/*
 * Code-behind for a user control that turns a double click on a bound element into the rename
 * command of that element's data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for TrackMain.xaml
    /// </summary>
    public partial class TrackMain : UserControl
    {
        public TrackMain()
        {
            InitializeComponent();
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a double click acts; marking the event handled stops it from bubbling further.
            if (e.ClickCount == 2)
            {
                e.Handled = true;
                ((sender as FrameworkElement).DataContext as VMDataAnalysis).ChangeNameCommand.Execute(null);
            }
        }

        
    }
}
