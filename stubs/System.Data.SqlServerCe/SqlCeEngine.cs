// Stand-in for System.Data.SqlServerCe.SqlCeEngine (SQL Server Compact 4.0). It handles the database
// file named by "Data Source" only: there is no engine to check or rebuild its contents.
using System.IO;

namespace System.Data.SqlServerCe
{
    public enum RepairOption
    {
        RecoverAllPossibleRows
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string mConnectionString;

        public SqlCeEngine(string connectionString)
        {
            mConnectionString = connectionString;
        }

        private string DataSource => new SqlCeConnectionStringBuilder(mConnectionString).DataSource;

        /// <summary>
        /// Creates the database file; fails, as the real engine does, when the file already exists.
        /// </summary>
        public void CreateDatabase()
        {
            var path = DataSource;
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("The connection string names no Data Source.");
            if (File.Exists(path))
                throw new SqlCeException("The database file already exists. [ Data Source = " + path + " ]");
            try
            {
                using (new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                }
            }
            catch (IOException ex)
            {
                throw new SqlCeException("The database file cannot be created: " + ex.Message);
            }
        }

        /// <summary>
        /// True when the database file exists and opens.
        /// </summary>
        public bool Verify()
        {
            try
            {
                using (var connection = new SqlCeConnection(mConnectionString))
                {
                    connection.Open();
                }
                return true;
            }
            catch (SqlCeException)
            {
                return false;
            }
        }

        /// <summary>
        /// There is nothing to recover without the engine: a file that does not open stays broken.
        /// </summary>
        public void Repair(string connectionString, RepairOption options)
        {
            using (var connection = new SqlCeConnection(connectionString ?? mConnectionString))
            {
                connection.Open();
            }
        }

        public void Dispose()
        {
        }
    }
}
