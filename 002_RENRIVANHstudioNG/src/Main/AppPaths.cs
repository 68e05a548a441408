using System;
using System.IO;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// The folders and files of the program: the Install* ones under the installation root (the
    /// program's own folder when no installation was found), the others under the data folder,
    /// where the program may write.
    /// </summary>
    public sealed class AppPaths
    {
        public AppPaths(string installationRoot, string dataRoot)
        {
            Installation = string.IsNullOrEmpty(installationRoot) ? AppDomain.CurrentDomain.BaseDirectory : installationRoot;
            Data = dataRoot;
        }

        public string Installation { get; }
        public string Data { get; }

        public string InstallEmulator => Path.Combine(Installation, "Emulator");
        public string InstallVessel => Path.Combine(Installation, "Vessel");
        public string InstallML => Path.Combine(Installation, "ML");

        public string AppLogs => Path.Combine(Data, "Logs");
        public string Diagnostics => Path.Combine(Data, "Diagnostics");
        public string EmulatorSettings => Path.Combine(Data, "Emulator");
        public string CalibrationBackup => Path.Combine(Data, "CalibrationBackup");
        public string AnalysisCaches => Path.Combine(Data, "Caches");

        public string LicenseFile => Path.Combine(Data, "License.xml");
        public string SettingsFile => Path.Combine(Data, "Settings.xml");
        public string ColorsetsFile => Path.Combine(Data, "Colorsets.xml");
        public string DatabasesFile => Path.Combine(Data, "Databases.xml");
    }
}
