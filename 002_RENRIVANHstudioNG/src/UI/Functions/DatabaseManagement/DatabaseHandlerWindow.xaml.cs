using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Window of VMDatabaseHandler: the known databases and their experiments, with their operations.
    /// </summary>
    public partial class DatabaseHandlerWindow : MetroWindow
    {
        public DatabaseHandlerWindow()
        {
            InitializeComponent();
        }
    }
}
