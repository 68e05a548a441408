using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RENRIVAN.Common
{
    public class HelperUtil
    {
        public static string GetLastFolder(string path)
        {
            // Returns the name of the folder holding path: C:\a\b\f.txt gives "b". It splits only
            // on backslashes.
            return (Path.GetDirectoryName(path).Split('\\').Last()).ToString();
        }

        /// <summary>
        /// Retrieves the name of the nth folder in the given path.
        /// </summary>
        /// <param name="path">The file or directory path.</param>
        /// <param name="n">The level from the bottom of the folder hierarchy.</param>
        /// <returns>Name of the nth folder in the path.</returns>
        public static string GetNthFolderName(string path, int n)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));
            }

            // Ensure the path is absolute
            path = Path.GetFullPath(path);

            // n = 1 returns the path's own last segment and n = 2 its parent, so C:\a\b\c with n =
            // 2 gives "b". An n of 1 or less skips the loop. Climbing past the root returns an
            // empty string.
            var directory = new DirectoryInfo(path);

            for (int i = 0; i < n - 1; i++)  // -1 because the first level is the directory of the given path itself
            {
                if (directory.Parent != null)
                {
                    directory = directory.Parent;
                }
                else
                {
                    return string.Empty;
                }
            }

            return directory.Name;
        }

        public static Nullable<T> GetDbNullableValue<T>(object o) where T : struct
        {
            // The result is null for DBNull and for any value that cannot be converted. A null o
            // also ends up null, through the caught exception.
            Nullable<T> val = new Nullable<T>();
            if (o != DBNull.Value)
            {
                try
                {
                    // Enums are parsed case-insensitively from the value's string form, so both
                    // names and numeric strings work.
                    if (typeof(T).IsEnum)
                        val = (T)Enum.Parse(typeof(T), o.ToString(), true);
                    else if (typeof(T).IsValueType)
                        val = (T)Convert.ChangeType(o, typeof(T));
                    else
                        val = new Nullable<T>(default(T));
                }
                catch (Exception)
                {
                    val = new Nullable<T>();
                }
            }
            return val;
        }
        /// <summary>
        /// Valid only when the name contains nothing but the characters a-z, A-Z, white space, '-' and '_'.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        static private bool IsValidDatabaseName(string name)
        {
            string pattern = @"[^a-zA-Z \-_]|[\/\(\)\{\}\[\]]";

            return !Regex.IsMatch(name, pattern);
        }

        // Method to replace invalid characters with underscores and eliminate consecutive underscores
        public static string SanitizeStringWithNoSpace(string data)
        {
            // Replace non-alphanumeric characters with underscores
            string sanitized = Regex.Replace(data, "[^a-zA-Z0-9]", "_");

            // Eliminate consecutive underscores
            sanitized = Regex.Replace(sanitized, "_+", "_");

            // Trim leading or trailing underscores
            return sanitized.Trim('_');
        }
        // Method to replace invalid characters with underscores and eliminate consecutive underscores
        public static string SanitizeStringWithSpace(string data)
        {
            // Replace non-alphanumeric characters with underscores
            //Variable character data with the following characters:
            // The uppercase alphabet(A - Z)
            // The lowercase alphabet(a - z)
            // Decimal digit(0 - 9)
            // Space
            // Hyphen minus (-)
            //
            string sanitized = Regex.Replace(data, "[^a-zA-Z0-9 \\-]", "_");

            // Replace 2 or more spaces with a single space
            sanitized = Regex.Replace(sanitized, @"\s{2,}", " ");

            // Eliminate consecutive underscores
            sanitized = Regex.Replace(sanitized, "_+", "_");

            // Trim leading or trailing underscores
            return sanitized.Trim(' ', '_');
        }

        /// <summary>
        /// Returns an uppercase letter without the colon, e.g. "C" for c:\data. UNC paths and
        /// relative paths fall back to the first character of the current directory.
        /// </summary>
        public static string GetDriveLetter(string path)
        {
            if (Path.IsPathRooted(path))
            {
                string root = Path.GetPathRoot(path);
                if (!string.IsNullOrEmpty(root) && root.Length >= 2 && root[1] == ':')
                {
                    return root.Substring(0, 1).ToUpper();
                }
            }

            // If there's no drive letter, it's a network path or something else...
            // Return the drive of the current working directory of your application.
            return Directory.GetCurrentDirectory().Substring(0, 1).ToUpper();
        }

        public static bool DoesNotContain(string input, string comparison)
        {
            // When either string is null or empty the result is false, the same answer as a match.
            if (!string.IsNullOrEmpty(input) && !string.IsNullOrEmpty(comparison))
            {
                // Use a case-insensitive comparison
                return input.IndexOf(comparison, StringComparison.OrdinalIgnoreCase) == -1;
            }
            return false;
        }

        /// <summary>
        /// Copies recursively and overwrites existing destination files. It stops at the first
        /// failing subdirectory, and anything already copied stays in place. Errors come back as
        /// false, not as exceptions.
        /// </summary>
        public static bool CopyDirectory(string sourcePath, string destinationPath)
        {
            try
            {
                // Check if the source directory exists
                if (!Directory.Exists(sourcePath))
                {
                    Console.WriteLine("Source directory does not exist: " + sourcePath);
                    return false;
                }

                // Create the destination directory if it doesn't exist
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                // Copy files
                foreach (string file in Directory.GetFiles(sourcePath))
                {
                    string fileName = Path.GetFileName(file);
                    string destFile = Path.Combine(destinationPath, fileName);
                    File.Copy(file, destFile, true); // true allows overwriting
                }

                // Copy subdirectories (recursively)
                foreach (string subDir in Directory.GetDirectories(sourcePath))
                {
                    string subDirName = Path.GetFileName(subDir);
                    string destSubDir = Path.Combine(destinationPath, subDirName);
                    if (!CopyDirectory(subDir, destSubDir))
                        return false;  // If copying a subdirectory fails, exit.
                }

                return true; // Successfully copied everything
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while copying directory: " + ex.Message);
                return false; // An error occurred
            }
        }
    }

    public class LocalDbInfo
    {
        public string DatabaseName { get; set; }
        public string DataFileFullPath { get; set; }
        public string LogFileFullPath { get; set; }
        public string LocalDbConnectionString { get; set; }
        public string NewCreatedDbConnectionString { get; set; }
        public string LocalDbInitialConnectionString { get; set; }
    }
}
