/*
 * Code-behind for the main Metro-styled window of the hardware tool. Its constructor only loads
 * the layout defined in the XAML through InitializeComponent, so all controls and bindings come
 * from the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RENRIVAN.Capture;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageApplications;
using RENRIVAN.Reconstruction;
using RENRIVAN.UIBase;
using Microsoft.Win32;
using MahApps.Metro.IconPacks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Reactive.Linq;
using System.Reactive.Concurrency;

namespace RENRIVAN.M4HardwareTool.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
