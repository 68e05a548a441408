// Stand-in for MahApps.Metro.Controls.MetroWindow (MahApps.Metro): a plain WPF Window with the
// properties the programs' XAML sets. The Metro look is not reproduced.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        /// <summary>
        /// False shows the window without its title bar.
        /// </summary>
        public static readonly DependencyProperty ShowTitleBarProperty
            = DependencyProperty.Register(nameof(ShowTitleBar), typeof(bool), typeof(MetroWindow),
                new PropertyMetadata(true, (d, e) => ((Window)d).WindowStyle = (bool)e.NewValue ? WindowStyle.SingleBorderWindow : WindowStyle.None));
        public bool ShowTitleBar
        {
            get { return (bool)GetValue(ShowTitleBarProperty); }
            set { SetValue(ShowTitleBarProperty, value); }
        }

        /// <summary>
        /// Kept for the XAML that sets it; a window with a title bar can always be dragged by it.
        /// </summary>
        public static readonly DependencyProperty IsWindowDraggableProperty
            = DependencyProperty.Register(nameof(IsWindowDraggable), typeof(bool), typeof(MetroWindow),
                new PropertyMetadata(true));
        public bool IsWindowDraggable
        {
            get { return (bool)GetValue(IsWindowDraggableProperty); }
            set { SetValue(IsWindowDraggableProperty, value); }
        }
    }
}
