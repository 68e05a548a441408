/*
 * Locates a CE data file named phidbdata.sdf, either directly in a folder or in its Database
 * subfolder. It also derives a log-file path from a data-file path and reads a database name from
 * an imagedb.xml file kept one level above the data file's folder. The lookup methods report
 * problems on the console and return an empty string instead of throwing.
 */
using System;
using System.IO;
using System.Xml;

namespace RENRIVAN.Common
{
    public class DbPathCheck
    {
        #region Method
        /// <summary>
        /// File.Exists returns false rather than throwing for a missing or malformed path.
        /// </summary>
        private static bool HasDatabaseFile(string path)
        {
            string databaseFilePath = Path.Combine(path, "phidbdata.sdf");
            bool exists = false;
            if (File.Exists(databaseFilePath))
            {
                exists = true;
            }
            else
            {
                exists = false;
            }
            return exists;
        }
        private static bool HasDatabaseDir(string path)
        {
            string databaseDir = Path.Combine(path, "Database");
            bool exists = false;
            if (Directory.Exists(databaseDir))
            {
                exists = true;
            }
            else
            {
                exists = false;
            }

            return exists;
        }
        #endregion

        #region Static Method
        /// <summary>
        /// Checks the folder itself first and only then the subfolder. It returns an empty string
        /// when neither holds the file. Any exception, such as one from a null path in
        /// Path.Combine, also gives an empty string.
        /// </summary>
        public static string GetCEDbPathFrom(string path)
        {
            string exitstingDbPath = string.Empty;
            try
            {
                if (HasDatabaseFile(path))
                {
                    exitstingDbPath = Path.Combine(path, "phidbdata.sdf");
                }
                else if (HasDatabaseDir(path))
                {
                    string databaseDir = Path.Combine(path, "database");
                    if (HasDatabaseFile(databaseDir))
                    {
                        exitstingDbPath = Path.Combine(databaseDir, "phidbdata.sdf");
                    }
                    else
                    {
                        exitstingDbPath = string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine(string.Format("Did not found any directory containing database file"));
                exitstingDbPath = string.Empty;
            }

            return exitstingDbPath;
        }
        /// <summary>
        /// Replaces only the extension, so "C:\db\phidbdata.mdf" becomes "C:\db\phidbdata.ldf". An
        /// empty or null input throws instead of returning empty.
        /// </summary>
        public static string GetLogFilePathFromDataFilePath(string dataFilePath)
        {
            if (string.IsNullOrEmpty(dataFilePath))
            {
                throw new ArgumentException("Data file path cannot be null or empty.");
            }

            return Path.ChangeExtension(dataFilePath, ".ldf");
        }

        public static string GetDatabaseNameFromXML(string path)
        {
            string databaseName = string.Empty;
            try
            {
                Console.WriteLine("");
                XmlDocument doc = new XmlDocument();
                // The path is taken as a file path. For "C:\a\b\data.mdf" the folder is "C:\a\b",
                // its parent is "C:\a", and the XML read is "C:\a\imagedb.xml". A file in a drive
                // root has no parent, and the resulting exception is caught below.
                var parent = Directory.GetParent(Path.GetDirectoryName(path));
                string xmlPath = parent.FullName;
                string fullXmlpath = Path.Combine(xmlPath, "imagedb.xml"); ;
                if (File.Exists(fullXmlpath))
                {
                    doc.Load(fullXmlpath);
                    // Looks only for an ImageDatabase element directly under the root element. A
                    // missing Name attribute returns empty without a console message.
                    XmlNode node = doc.DocumentElement.SelectSingleNode("ImageDatabase");
                    if (node != null)
                    {
                        XmlAttribute xRName = node.Attributes["Name"];
                        if (xRName != null)
                        {
                            databaseName = xRName.Value;
                        }
                        else
                        {
                            databaseName = string.Empty;
                        }
                    }
                    else
                    {
                        databaseName = string.Empty;
                        Console.WriteLine("XML file is corrupted, the ImageDatabase node not found.");
                    }
                }
                else
                {
                    databaseName = string.Empty;
                    Console.WriteLine($"XML file not found at the specified path: {xmlPath}");
                }

            }
            catch (Exception ex)
            {
                databaseName = string.Empty;
                Console.WriteLine($"Error reading XML: {ex.Message}");
            }

            return databaseName;
        }
        #endregion
    }
}
