using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for ViewImagesMain.xaml
    /// </summary>
    public partial class ViewImagesMain : UserControl
    {
        public ViewImagesMain()
        {
            // Loads the XAML layout; this view has no further code-behind logic.
            InitializeComponent();
        } 
    }
}
