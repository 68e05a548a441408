using System.Windows;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// Opens the program's windows for the main view model
    /// </summary>
    public class WindowHandler
    {
        private static WindowHandler mInstance;

        private LogWindow mLogWindow;
        private ConfigFileWindow mConfigFileWindow;

        /// <summary>
        /// Created on first read.
        /// </summary>
        public static WindowHandler Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new WindowHandler();
                return mInstance;
            }
        }

        /// <summary>
        /// Lists the connected boards in a dialog, which closes once one is opened
        /// </summary>
        public void ShowOpenDeviceWindow()
        {
            var vm = new VMOpenDevice();
            var window = new OpenDeviceWindow() { DataContext = vm, Owner = Application.Current.MainWindow };
            vm.RequestCloseView += () => window.Close();
            vm.Refresh();
            window.ShowDialog();
        }

        /// <summary>
        /// Shows the config file window, with a new view model each time it opens. Closing it asks
        /// the view model first, which may cancel the close.
        /// </summary>
        public void ShowConfigFileWindow()
        {
            if (mConfigFileWindow != null)
            {
                mConfigFileWindow.Activate();
                return;
            }

            var vm = new VMConfigFile();
            mConfigFileWindow = new ConfigFileWindow() { DataContext = vm, Owner = Application.Current.MainWindow };
            vm.RequestCloseView += () => mConfigFileWindow.Close();
            mConfigFileWindow.Closing += (s, e) => e.Cancel = vm.OnClose();
            mConfigFileWindow.Closed += (s, e) => mConfigFileWindow = null;
            mConfigFileWindow.Show();
        }

        public void ShowAboutWindow()
        {
            MessageBox.Show(Application.Current.MainWindow, App.GetProgramTitleString() + "\nControl of the motorized stage boards.",
                "About", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows the log window; its view model stops following the log when the window closes
        /// </summary>
        public void ShowLogWindow()
        {
            if (mLogWindow != null)
            {
                mLogWindow.Activate();
                return;
            }

            var vm = new VMLog();
            mLogWindow = new LogWindow() { DataContext = vm };
            mLogWindow.Closed += (s, e) =>
            {
                vm.Dispose();
                mLogWindow = null;
            };
            mLogWindow.Show();
        }
    }
}
