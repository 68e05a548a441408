namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for IdentifyCellsMain.xaml
    /// </summary>
    public partial class IdentifyCellsMain : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IdentifyCellsMain"/> class.
        /// </summary>
        public IdentifyCellsMain()
        {
            // Loads the XAML-defined content. This view has no further code-behind logic.
            InitializeComponent();
        }
    }
}
