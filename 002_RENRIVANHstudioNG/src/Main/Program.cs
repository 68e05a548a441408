using System;
using System.Windows;
using HstudioNG.ImageApplications;
using RENRIVAN.HstudioNG.Models.Instrument;
using System.IO;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using static RENRIVAN.HAL.M4.M4;
using System.Reactive.Linq;
using System.Reflection;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// Класс-обертка Program WPF приложения.
    /// Предназначен для запуска App, то есть WPF приложения. 
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment, so this attribute must stay
        /// on Main.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 1. Parse our startup options since they are important
            StartupOptions startupOptions = ParseStartupOptions(args);

            // 2. Configure our DLL search path through environment and SetDllDirectory
            string installationRoot = FindInstallationRoot(startupOptions);
            // With no installation found, the DLL search paths are left as they are and App still
            // starts, receiving a null root.
            if (!string.IsNullOrEmpty(installationRoot))
            {
                SetupDllSearchPaths(startupOptions, installationRoot);
            }

            //Disable OpenMP
            AppUtils.DisableOpenMPWarning();

            App app = new App();
            app.Initialize(startupOptions, installationRoot);

            app.InitializeComponent();

            app.Run();
        }

        /// <summary>
        /// Configures the dll search path for the process and sets up the environment variables for DLL directories.
        /// </summary>
        private static void SetupDllSearchPaths(StartupOptions startupOptions, string installationRoot)
        {
            // configure our dll search path for the process
            // the SetDllDirectory takes precedence, then the PATH. Let's ensure our search path is
            // the same for both environment variables and the SetDllDirectory so that they match
            AppUtils.SetDllDirectory(Path.Combine(installationRoot, "Bin"));
            AppUtils.AddDirsToPath(startupOptions.Dlldirs);
        }


        /// <summary>
        /// Parses the startup options so we have a good set of options to use for configuration
        /// </summary>
        private static StartupOptions ParseStartupOptions(string[] args)
        {
            StartupOptions startupOptions = new StartupOptions();

            for (int i = 0; i < args.Length; ++i)
            {
                // A switch that takes a value needs an argument after it. As the last argument it
                // is ignored. The ++i consumes the value so it is never read as a switch itself.
                if (args[i] == "/basedir" && i < args.Length - 1)
                {
                    startupOptions.Basedir = args[++i];
                }
                else if (args[i] == "/dev")
                {
                    startupOptions.DeveloperMode = true;
                }
                else if (args[i] == "/dlldir" && i < args.Length - 1)
                {
                    // /dlldir may be repeated, and each value is added in order. Unknown arguments
                    // and differently cased switches are ignored.
                    startupOptions.Dlldirs.Add(args[++i]);
                }
                else if (args[i] == "/hstudio")
                {
                    startupOptions.StartHstudio = true;
                }
            }

            return startupOptions;
        }

        private static string FindInstallationRoot(StartupOptions startupOptions)
        {
            // A directory counts as an installation only if it has both a Bin and a DB
            // subdirectory.
            bool InstallationPresent(string root)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    return false;
                }

                return Directory.Exists(Path.Combine(root, "Bin")) &&
                        Directory.Exists(Path.Combine(root, "DB"));
            }

            try
            {
                // Search order: explicit /basedir, the exe directory, "runtime" two levels above
                // the exe directory, then "Installbase" beside it. The first match wins.
                if (InstallationPresent(startupOptions.Basedir))
                {
                    return startupOptions.Basedir;
                }

                DirectoryInfo exeDir = Directory.GetParent(Assembly.GetExecutingAssembly().Location);

                if (InstallationPresent(exeDir.FullName))
                {
                    return exeDir.FullName;
                }

                if (exeDir.Exists)
                {
                    // with the directory structure we have we need to walk from HNG 3.x to "runtime"
                    DirectoryInfo hngverdir = exeDir.Parent;
                    DirectoryInfo productdir = hngverdir.Parent;
                    string testdir = Path.Combine(productdir.FullName, "runtime");

                    if (InstallationPresent(testdir))
                    {
                        return testdir;
                    }
                }

                // ok, we are in a development build - look for an "Installbase" directory parallel to this exes location
                if (exeDir.Exists && exeDir.Parent != null)
                {
                    string testdir = Path.Combine(exeDir.Parent.FullName, "Installbase");
                    if (InstallationPresent(testdir))
                    {
                        return testdir;
                    }
                }
            }
            catch
            {
            }

            // Any exception, such as invalid path characters in /basedir, ends the search here
            // with null, which tells Main to skip DLL setup.
            return null;
        }
    }
}
