using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    public partial class DoseResponseAnalysisView : UserControl
    {
        #region // ****** constructors *************************************************
        /// <summary>
        /// InitializeComponent loads the markup and its bindings, so named elements exist only
        /// after this call.
        /// </summary>
        public DoseResponseAnalysisView()
        {
            // Insert code required on object creation below this point.
            InitializeComponent();
        }
        #endregion
    }
}
