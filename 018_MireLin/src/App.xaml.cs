using MireLin.Properties;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace MireLin
{
    /// <summary>
    /// Starts the camera and the laser link, the model and the main window (HologramCameraWindow);
    /// when the window closes, it stops the model and the camera and ends the program.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The model, created at start-up on the UI thread.
        /// </summary>
        public static ModelMain modelMain;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Without a camera there is nothing to calibrate; CR has told the user.
            if (!CR.Initialize())
            {
                Shutdown();
                return;
            }

            // Created here so that it captures the UI thread's context.
            modelMain = new ModelMain();
            modelMain.Initialize();

            Settings settings = Settings.Default;
            modelMain.ImageStorageFolder = Path.Combine(settings.SettingsStorage, settings.ImageStorageDir);
            modelMain.IsDeveloperMode = e.Args.Contains("/dev");
            modelMain.Scan.AcceptanceLevel = modelMain.AcceptanceLevel;

            HologramCameraWindow window = new HologramCameraWindow();
            window.DataContext = new VMMain();
            window.Initialize();
            window.Closed += HandleMainWindowClosed;
            MainWindow = window;
            window.Show();
        }

        private async void HandleMainWindowClosed(object sender, EventArgs e)
        {
            // The image folder and acceptance level are kept for the next run.
            Settings.Default.ImageStorageDir = modelMain.ImageStorageFolder;
            Settings.Default.Save();
            modelMain.AcceptanceLevel = modelMain.Scan.AcceptanceLevel;

            await modelMain.CloseAsync();
            CR.Close();
            Shutdown();
        }

        /// <summary>
        /// Tells the user that the camera failed during a scan. May be called from any thread.
        /// </summary>
        public static void ShowCameraError()
        {
            Current.Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show("The camera did not deliver an image. Is the microscope connected and powered?", "Camera error", MessageBoxButton.OK, MessageBoxImage.Error)));
        }
    }
}
