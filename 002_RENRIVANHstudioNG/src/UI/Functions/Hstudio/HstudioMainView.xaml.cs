/*
 * The main view, whose only code copies the right-clicked element's DataContext onto that
 * element's context menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
  /// <summary>
  /// Interaktionslogik für HstudioMainView.xaml
  /// </summary>
  public partial class HstudioMainView : UserControl
  {
        public HstudioMainView()
        {
            InitializeComponent();

        }

        private void ComboBox_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null)
            {
                ContextMenu cm = fe.ContextMenu;
                // Context menus do not inherit DataContext from the element they open on, so menu
                // bindings would otherwise miss the clicked item.
                cm.DataContext = fe.DataContext;
            }
        }

    }
}
