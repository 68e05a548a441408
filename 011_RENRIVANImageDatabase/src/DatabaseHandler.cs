namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// The image databases of the process: the known ones and the current one, which the program
    /// fills and keeps, and the folders last used for import and export in this session. Code that
    /// is handed no database list reads them here.
    /// </summary>
    public sealed class DatabaseHandler
    {
        public static DatabaseHandler Instance { get; } = new DatabaseHandler();

        private readonly List<string> mImportExportPaths = new List<string>();

        private DatabaseHandler()
        {
        }

        public ObservableCollection<ImageDB> KnownDatabases { get; } = new ObservableCollection<ImageDB>();

        /// <summary>
        /// The database used where no other is named; null while none is known.
        /// </summary>
        public ImageDB Current { get; set; }

        public List<ImageDB> GetKnownDatabases()
        {
            return KnownDatabases.ToList();
        }

        /// <summary>
        /// The most recent first.
        /// </summary>
        public List<string> GetImportExportPaths()
        {
            lock (mImportExportPaths)
            {
                return mImportExportPaths.ToList();
            }
        }

        public void AddImportExportPath(string path)
        {
            lock (mImportExportPaths)
            {
                mImportExportPaths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                mImportExportPaths.Insert(0, path);
            }
        }
    }
}
