/*
 * Code-behind for a Metro-styled window whose constructor only builds the controls declared in its
 * XAML.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.WPFElements;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Interaction logic for FindExperimentsDialog.xaml
    /// </summary>
    public partial class FindExperimentsDialog : MetroWindow
    {
        public FindExperimentsDialog()
        {
            // Loads the markup and wires up the named elements; without it the window would be
            // empty.
            this.InitializeComponent();
        }
    }
}
