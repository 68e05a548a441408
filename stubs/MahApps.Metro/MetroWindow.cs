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

        /// <summary>
        /// True hides the title bar and its buttons, as ShowTitleBar false does.
        /// </summary>
        public static readonly DependencyProperty UseNoneWindowStyleProperty
            = DependencyProperty.Register(nameof(UseNoneWindowStyle), typeof(bool), typeof(MetroWindow),
                new PropertyMetadata(false, (d, e) => ((MetroWindow)d).ShowTitleBar = !(bool)e.NewValue));
        public bool UseNoneWindowStyle
        {
            get { return (bool)GetValue(UseNoneWindowStyleProperty); }
            set { SetValue(UseNoneWindowStyleProperty, value); }
        }

        /// <summary>
        /// Kept for the XAML that sets it; the stand-in shows windows without transitions.
        /// </summary>
        public static readonly DependencyProperty WindowTransitionsEnabledProperty
            = DependencyProperty.Register(nameof(WindowTransitionsEnabled), typeof(bool), typeof(MetroWindow),
                new PropertyMetadata(true));
        public bool WindowTransitionsEnabled
        {
            get { return (bool)GetValue(WindowTransitionsEnabledProperty); }
            set { SetValue(WindowTransitionsEnabledProperty, value); }
        }
    }
}
