/*
 * Code-behind for a MahApps MetroWindow whose constructor only loads its XAML-defined content
 * through InitializeComponent and adds no logic of its own.
 */
using MahApps.Metro.Controls;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    public partial class TimeseriesGraphPrintView : MetroWindow
    {
        #region // ****** constructors *************************************************
        public TimeseriesGraphPrintView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
