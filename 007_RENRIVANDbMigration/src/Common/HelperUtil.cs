using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;

namespace RENRIVAN.DbMigration.Common
{
    internal class HelperUtil
    {
        private static ILogger mLogger { get; } = LoggerManager.GetLogger();
        /// <summary>
        /// "C:\a\b\file.sdf" gives "b". A root path such as "C:\" has no directory name, and the
        /// call then throws.
        /// </summary>
        public static string GetLastFolder(string path)
        {           
            return Path.GetDirectoryName(path).Split(Path.DirectorySeparatorChar).Last();
        }
        /// <summary>
        /// n of 1 or less names the directory itself. With n = 2, "C:\a\b\c" gives "b". A drive
        /// root gives "C".
        /// </summary>
        public static string GetNthFolderName(string path, int n)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));
            }

            // Normalize the path to ensure it is a fully qualified path.
            path = Path.GetFullPath(path);

            string returnValue;
            DirectoryInfo directory = new DirectoryInfo(path);

            // Ascend the directory hierarchy n - 1 times.
            for (int i = 0; i < n - 1; i++)
            {
                if (directory.Parent != null)
                {
                    directory = directory.Parent;
                }
                else
                {
                    // Reaching the drive root before n - 1 steps is treated like a missing folder.
                    return "SingleFile"; // Return "SingleFile" if we reach the top of the hierarchy.
                }
            }

            // A directory that does not exist on disk also yields "SingleFile", even if the path
            // is well formed.
            if (directory.Exists && directory.Name != null)           
            {
                returnValue = directory.Name.Replace("\\","").Replace(":","");
            }
            else
            {
                returnValue = "SingleFile";
            }
            return returnValue;
        }    
        /// <summary>
        /// Gets a fully typed value from a Database field, including Nullables
        /// </summary>
        public static T? GetDbNullableValue<T>(object o) where T : struct
        {
            if (o != DBNull.Value)
            {
                try
                {
                    // Enums are parsed from the text form, ignoring case. Both stored names and
                    // stored numbers convert.
                    if (typeof(T).IsEnum)
                        return (T)Enum.Parse(typeof(T), o.ToString(), true);
                    else if (typeof(T).IsValueType)
                        return (T)Convert.ChangeType(o, typeof(T));
                    else
                    {
                        return default(T);
                    }
                }
                catch (Exception)
                {
                    // A value that cannot be converted comes back as null rather than throwing. A
                    // bad column reads the same as NULL.
                    return default(T?);
                }
            }
            else
            {
                return default(T?);
            }
        }
        /// <summary>
        /// Returns null on a malformed string, after logging. Callers must check for null.
        /// </summary>
        public static string GetSqlCeDataSourceFromConnectionString(string connectionString)
        {
            try
            {
                // Create a SqlCeConnectionStringBuilder object and pass the connection string to it
                SqlCeConnectionStringBuilder builder = new SqlCeConnectionStringBuilder(connectionString);

                // Return the Data Source value from the builder
                return builder.DataSource;
            }
            catch (Exception ex)
            {
				mLogger.Log("Error extracting DataSource: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Same as above but returns only the folder. "Data Source=C:\x\db.sdf" gives "C:\x".
        /// </summary>
        public static string GetSqlCeDatabasePatheFromConnectionString(string connectionString)
        {
            try
            {
                // Create a SqlCeConnectionStringBuilder object and pass the connection string to it
                SqlCeConnectionStringBuilder builder = new SqlCeConnectionStringBuilder(connectionString);

                // Return the Data Source value from the builder
                return Path.GetDirectoryName(builder.DataSource);
            }
            catch (Exception ex)
            {
				mLogger.Log("Error extracting DataSource: " + ex.Message);
                return null;
            }
        }
    }
}
