using RENRIVAN.UIBase.Services.Default;

namespace RENRIVAN.UIBase.Metro
{
    /// <summary>
    /// Interaction logic for JobDialog.xaml
    /// </summary>
    public partial class JobDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Window for long-running jobs, paired with VMJobDialog in UIServices.
        /// </summary>
        public JobDialog()
        {
            InitializeComponent();
        }
    }
}
