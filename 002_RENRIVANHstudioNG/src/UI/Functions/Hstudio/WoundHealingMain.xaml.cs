namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for WoundHealingMain.xaml
    /// </summary>
    public partial class WoundHealingMain : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WoundHealingMain"/> class.
        /// </summary>
        public WoundHealingMain()
        {
            // Loads the XAML-defined content. This view has no further code-behind logic.
            InitializeComponent();
        }
    }
}
