using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// The window of an assay: its set-up and run page.
    /// </summary>
    public partial class AssayWindow : MetroWindow
    {
        public AssayWindow()
        {
            InitializeComponent();
        }
    }
}
