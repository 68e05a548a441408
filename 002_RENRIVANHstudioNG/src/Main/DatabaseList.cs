/*
 * Loads the database list from its XML file into DatabaseHandler's shared collection and current
 * database. The file is written back after each add, remove or default change that actually alters
 * something. The list and the default live in the DatabaseHandler singleton, so changes made there
 * are also seen here. Read and write failures are only logged.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// The app-wide list of databases and the default one, held in DatabaseHandler for the code that
    /// reads them there. The root folders are kept in one XML file, rewritten on every change.
    /// </summary>
    internal sealed class DatabaseList : NotifyPropertyBase, IDatabases
    {
        private readonly string mFilePath;

        /// <summary>
        /// Changed only through AddDatabase and RemoveDatabase.
        /// </summary>
        public ObservableCollection<ImageDB> Databases => DatabaseHandler.Instance.KnownDatabases;

        /// <summary>
        /// Wraps the same collection, so IDatabases readers see every change but cannot make one.
        /// </summary>
        ReadOnlyObservableCollection<ImageDB> IDatabases.Databases => mReadOnlyDatabases;
        private readonly ReadOnlyObservableCollection<ImageDB> mReadOnlyDatabases;

        public ImageDB Default
        {
            get => DatabaseHandler.Instance.Current;
            private set
            {
                DatabaseHandler.Instance.Current = value;
                NotifyPropertyChanged();
            }
        }

        public DatabaseList(string filePath) : base(null)
        {
            mFilePath = filePath;
            mReadOnlyDatabases = new ReadOnlyObservableCollection<ImageDB>(Databases);
            try
            {
                if (File.Exists(filePath))
                {
                    var root = XElement.Load(filePath);
                    // Database elements with a missing or empty Path are skipped. For example,
                    // <Databases Default="D:\A"><Database Path="D:\A"/><Database/></Databases>
                    // adds one database and makes it the default.
                    foreach (var path in root.Elements("Database").Select(e => (string)e.Attribute("Path")).Where(p => !string.IsNullOrEmpty(p)))
                    {
                        Databases.Add(new ImageDB(path));
                    }
                    string defaultPath = (string)root.Attribute("Default");
                    // A Default that matches no RootPath falls back to the first database, or to
                    // null when the list is empty. Without a file, Default is left as the handler
                    // has it.
                    Default = Databases.FirstOrDefault(d => d.RootPath == defaultPath) ?? Databases.FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("DatabaseList: Could not read database list: " + e.Message);
            }
        }

        public void AddDatabase(ImageDB database)
        {
            if (!Databases.Contains(database))
            {
                Databases.Add(database);
                // The first database added to an empty list becomes the default.
                if (Default == null)
                {
                    Default = database;
                }
                Save();
            }
        }

        public void RemoveDatabase(ImageDB database)
        {
            if (Databases.Remove(database))
            {
                if (Default == database)
                {
                    // Removing the default moves the default to the first remaining database, or
                    // to null when none is left.
                    Default = Databases.FirstOrDefault();
                }
                Save();
            }
        }

        public void SetDefaultDatabase(ImageDB database)
        {
            // A database that is not in the list is ignored, and nothing is written.
            if (Databases.Contains(database))
            {
                Default = database;
                Save();
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mFilePath));
                // With no default, the attribute is written empty. On the next load an empty
                // Default matches nothing, so the first database becomes the default.
                new XElement("Databases",
                    new XAttribute("Default", Default?.RootPath ?? string.Empty),
                    Databases.Select(d => new XElement("Database", new XAttribute("Path", d.RootPath ?? string.Empty)))).Save(mFilePath);
            }
            catch (Exception e)
            {
                Console.WriteLine("DatabaseList: Could not save database list: " + e.Message);
            }
        }
    }
}
