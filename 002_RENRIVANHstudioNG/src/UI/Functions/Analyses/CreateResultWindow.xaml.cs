using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// Window of VMCreateResultView, where the type, name and options of a new result are chosen.
    /// </summary>
    public partial class CreateResultWindow : MetroWindow
    {
        public CreateResultWindow()
        {
            InitializeComponent();
        }
    }
}
