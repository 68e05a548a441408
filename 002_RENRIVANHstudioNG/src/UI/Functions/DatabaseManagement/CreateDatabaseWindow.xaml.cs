using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Window of VMCreateDatabase: name and location of a new database.
    /// </summary>
    public partial class CreateDatabaseWindow : MetroWindow
    {
        public CreateDatabaseWindow()
        {
            InitializeComponent();
        }
    }
}
