using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    public partial class DoseResponseConditionView : UserControl
    {
        #region // ****** constructors *************************************************
        /// <summary>
        /// InitializeComponent builds the elements declared in the markup; code touching them must
        /// run after it.
        /// </summary>
        public DoseResponseConditionView()
        {
            // Insert code required on object creation below this point.
            InitializeComponent();
        }
        #endregion
    }
}
