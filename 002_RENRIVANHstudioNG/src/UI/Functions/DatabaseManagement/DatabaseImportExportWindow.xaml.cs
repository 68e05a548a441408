using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Window of VMDatabaseImportExport: source experiments and destination.
    /// </summary>
    public partial class DatabaseImportExportWindow : MetroWindow
    {
        public DatabaseImportExportWindow()
        {
            InitializeComponent();
        }
    }
}
