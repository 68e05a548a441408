using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace HstudioNG.ImageApplications
{
    /// <summary>
    /// Process set-up for the native image application modules: their DLL search path and the
    /// OpenMP runtime's console warnings.
    /// </summary>
    public static class AppUtils
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetDllDirectoryW")]
        private static extern bool NativeSetDllDirectory(string lpPathName);

        /// <summary>
        /// Stops the Intel OpenMP runtime from printing its warnings.
        /// </summary>
        public static void DisableOpenMPWarning()
        {
            Environment.SetEnvironmentVariable("KMP_WARNINGS", "0");
        }

        /// <summary>
        /// Makes dir the DLL directory of the process and puts it first on the PATH too, so both
        /// searches find the same DLLs.
        /// </summary>
        public static void SetDllDirectory(string dir)
        {
            NativeSetDllDirectory(dir);
            AddDirsToPath(new[] { dir });
        }

        /// <summary>
        /// Puts the directories first on the process PATH, in the given order.
        /// </summary>
        public static void AddDirsToPath(IEnumerable<string> dirs)
        {
            var added = dirs.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
            if (added.Count == 0)
            {
                return;
            }
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), added) + Path.PathSeparator + path);
        }
    }
}
