/*
 * Only right-clicks on the project combo box are handled here. While the dropdown is open, the
 * context menu is closed and the event is marked handled; otherwise the menu gets the combo box's
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for UserControlProjectGroup.xaml
    /// </summary>
    public partial class UserControlProjectGroup : UserControl
    {
        public UserControlProjectGroup()
        {
            InitializeComponent();
        }

        private void cbxProject_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var combobox = sender as ComboBox;
            if (combobox!=null)
            {
                var menu = combobox.ContextMenu;
                // Marking the event handled stops it from bubbling on to parent elements.
                if (combobox.IsDropDownOpen)
                {
                    menu.IsOpen = false;
                    e.Handled = true;
                }
                else
                {
                    menu.DataContext = combobox.DataContext;
                }               
            }          
        }
    }
}
