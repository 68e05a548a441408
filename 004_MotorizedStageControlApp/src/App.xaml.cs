using System.Linq;
using System.Reflection;
using System.Windows;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// The application, created and run by Start.Main. It starts the logger and shows the main
    /// window; at exit it closes the stages that are still open.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The program name and version, used as the caption of message boxes.
        /// </summary>
        public static string GetProgramTitleString()
        {
            return "Motorized Stage Control " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The logger takes over Console.Out before anything reads ModelMain.Log.
            ModelMain.Instance.StartLogger();

            MainWindow = new MainWindow();
            MainWindow.DataContext = VMMain.Instance;
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Stops any automation and closes each board before the process ends.
            foreach (VMMotorizedStage stage in VMMain.Instance.Stages.ToList())
                VMMain.Instance.CloseStage(stage);
            base.OnExit(e);
        }
    }
}
