using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
    /// <summary>
    /// Window of VMMoveDatabase: the new location of a database.
    /// </summary>
    public partial class MoveDatabaseWindow : MetroWindow
    {
        public MoveDatabaseWindow()
        {
            InitializeComponent();
        }
    }
}
