/*
 * Code-behind for the log window, a MahApps Metro window whose constructor only loads its
 * XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using RENRIVAN.Common;
using System.Windows.Threading;

namespace RENRIVAN.M4HardwareTool.UI
{
    /// <summary>
    /// Interaction logic for LogWindow.xaml
    /// </summary>
    public partial class LogWindow : MetroWindow
    {
        public LogWindow()
        {
            InitializeComponent();
        }
    }
}
