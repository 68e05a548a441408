/*
 * Derives LocalDB data and log file paths, plus a logical file name, from a directory and a
 * database name. The file stem is always DefaultSettings.DatabaseFileName, so DatabaseFilePath
 * must be a directory. DataFilePath and LogFilePath return the same strings as the WithExtension
 * properties.
 */
using System.Text.RegularExpressions;

namespace RENRIVAN.DbMigration.DataAccess.Models
{
    internal class CustomDatabase
    {
        public string DatabaseName { get; set; }
        public string DatabaseFilePath { get; set; }
        public string DatabaseFileName
        {
            get
            {
                return DefaultSettings.DatabaseFileName;
            }
        } 
        public string DatabaseFilePathWithExtension
        {
            get { return $"{DatabaseFilePath}\\{DatabaseFileName}.mdf"; }
        }
        public string DatabaseLogFilePathWithExtension
        {
            get { return $"{DatabaseFilePath}\\{DatabaseFileName}.ldf"; }
        }
        public string DatabaseFilePathWithotExtension
        {
            get { return $"{DatabaseFilePath}\\{DatabaseFileName}"; }
        }
        public string DataFilePath
        {
            get { return $"{DatabaseFilePath}\\{DatabaseFileName}.mdf"; }
        }
        public string LogFilePath
        {
            get { return $"{DatabaseFilePath}\\{DatabaseFileName}.ldf"; }
        }

        public string Logic_FileName
        {
            get { return $"{SanitizeName(DatabaseName)}_{DatabaseFileName}"; }
        }
        /// <summary>
        /// Non-alphanumerics become underscores, runs of underscores collapse, and edge underscores
        /// are trimmed: "My DB-01!" becomes "My_DB_01_" and then "My_DB_01". A null name throws
        /// from Regex.Replace.
        /// </summary>
        private string SanitizeName(string name)
        {
            string sanitized = Regex.Replace(name, @"[^a-zA-Z0-9]", "_");
            sanitized = Regex.Replace(sanitized, @"_+", "_").Trim('_');
            return sanitized;
        }
    }
}
