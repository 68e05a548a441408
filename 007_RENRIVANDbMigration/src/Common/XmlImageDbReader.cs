/*
 * Reads the logical database name from an imagedb.xml file. The lookup is the directory part of
 * the given path plus imagedb.xml, then the root's ImageDatabase child element, then its Name
 * attribute. A missing file, node or attribute, or any load error, gives an empty string plus a
 * log line instead of an exception. ConnectionManager treats that empty result as fatal.
 */
using RENRIVAN.DbMigration.DataAccess.Models;
using System;
using System.IO;
using System.Xml;

namespace RENRIVAN.DbMigration.Common
{
    internal class XmlImageDbReader
    {
        /// <summary>
        /// Captured once, when the class is first used, so LoggerManager.Initialize must have run
        /// before then or this stays null.
        /// </summary>
        private static ILogger mLogger { get; set; } = LoggerManager.GetLogger();       

        public static string GetDatabaseNameFromXML(BaseMigrationInfo baseMigrationInfo)
        {
            var logicalName = string.Empty;
            try
            {
                Console.WriteLine("");
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the file.
                xmlDocument.XmlResolver = null;
                // GetDirectoryName drops the last segment: C:\images\set1\db.sdf gives
                // C:\images\set1, but a directory path like C:\images\set1 without a trailing
                // separator gives C:\images.
                var currentPath = Path.GetDirectoryName(baseMigrationInfo.Path);
                string path = Path.Combine(currentPath, "imagedb.xml");
                
                if (File.Exists(path))
                {
                    // Load the XML file
                    xmlDocument.Load(path);

                    // Retrieve the root element
                    XmlNode imageDatabaseNode = xmlDocument.DocumentElement.SelectSingleNode("ImageDatabase");

                    // Check if the ImageDatabase node exists before attempting to access attributes.
                    if (imageDatabaseNode != null)
                    {
                        // The attribute lookup is case-sensitive and matches only "Name".
                        XmlAttribute nameAttribute = imageDatabaseNode.Attributes["Name"];
                        if (nameAttribute != null)
                        {
                            logicalName = nameAttribute.Value;
                            mLogger.Log("Database name: " +logicalName);
                        }
                        else
                        {
                            mLogger.Log("Name attribute not found in ImageDatabase node.");
                            logicalName = string.Empty;
                        }
                    }
                    else
                    {
                        logicalName = string.Empty;
                        mLogger.Log("XML file is corrupted, the ImageDatabase node not found.");
                    }
                }
                else
                {
                    logicalName = string.Empty;
                    // Logs the directory searched, not the full file path.
                    mLogger.Log("XML file not found at the specified path: " + currentPath);
                }
            }
            catch (Exception ex)
            {
                logicalName = string.Empty;
                mLogger.Log("Error reading XML: " + ex.Message);
            }

            // Return the database name extracted from the XML file
            return logicalName;
        }
    }
}
