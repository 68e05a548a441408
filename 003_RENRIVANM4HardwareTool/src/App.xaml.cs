using System;
using System.IO;
using System.Linq;
using System.Windows;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Common.Log;
using RENRIVAN.M4HardwareTool.Models;
using RENRIVAN.M4HardwareTool.Services;
using RENRIVAN.M4HardwareTool.UI;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;

namespace RENRIVAN.M4HardwareTool
{
    /// <summary>
    /// The hardware tool. At start it opens the application log and shows the main window over
    /// VMMain, which starts the search for the M4; when the main window closes (Exit or its close
    /// button), it closes the M4 and ends the program.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The folders of the program, under its data folder in the common application data.
        /// </summary>
        public static class Paths
        {
            public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Instruments", AssemblyData.Title);
            public static string AppLogs => Path.Combine(Data, "Logs");
            public static string Diagnostics => Path.Combine(Data, "Diagnostics");
            public static string CalibrationBackup => Path.Combine(Data, "CalibrationBackup");
        }

        public static App Instance => (App)Current;

        /// <summary>
        /// Set by the /dev argument.
        /// </summary>
        public static bool IsDeveloperMode { get; private set; }

        private LogCentral mLogCentral;
        private FileLogWriter mAppLog;

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            IsDeveloperMode = e.Args.Contains("/dev");

            // The console, and so everything the program and its libraries write, goes to the log.
            mLogCentral = new LogCentral(Paths.AppLogs, Paths.Diagnostics, "M4HardwareTool");
            mAppLog = mLogCentral.OpenApplicationLog(true, true);

            IUIServices uiServices = new UIServices(new WindowManager());
            uiServices.Windows.RegisterWindow(typeof(VMMain), typeof(MainWindow));
            uiServices.Windows.RegisterWindow(typeof(VMLogViewer), typeof(LogWindow));

            // Show completes when the main window has closed; disposing VMMain closes the M4.
            using (var main = new VMMain(new ModelMain(), new ApplicationService(uiServices), uiServices))
            {
                await uiServices.Windows.Show(main);
            }

            mLogCentral.CloseAllLogs();
            Shutdown();
        }

        /// <summary>
        /// A reader that follows the application log from its start.
        /// </summary>
        public ILogReader GetApplicationLogReader()
        {
            return new FileLogReader(mAppLog.FilePath);
        }
    }
}
