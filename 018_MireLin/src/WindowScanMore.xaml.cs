using System.Windows;

namespace MireLin
{
    /// <summary>
    /// Interaction logic for WindowScanMore.xaml
    /// </summary>
    public partial class WindowScanMore : Window
    {
        private float acceptanceLevel = 0;
        public float AcceptanceLevel
        {
            get
            {
                return acceptanceLevel;
            }
            set
            {
                acceptanceLevel = value;
                // The level is stored as a fraction but shown as a percentage, so 0.35 is
                // displayed as "35".
                textBoxAcceptanceLevel.Text = (value * 100).ToString();
            }
        }
        public WindowScanMore()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Parsing follows the current culture. Text that is not a number returns here, before
            // Close runs, and leaves the window open.
            float level;
            if (!float.TryParse(textBoxAcceptanceLevel.Text, out level))
                return;
            AcceptanceLevel = level / 100;
            this.Close();
        }
    }
}
