// Stand-in for System.Data.SqlServerCe.SqlCeConnection (SQL Server Compact 4.0). SQL Server Compact is
// an embedded database engine that cannot be had here: this connection only opens and closes the
// database file named by "Data Source"; it holds no query engine.
using System.Data.Common;
using System.IO;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string mConnectionString = string.Empty;
        private ConnectionState mState = ConnectionState.Closed;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return mConnectionString; }
            set { mConnectionString = value ?? string.Empty; }
        }

        public override string Database => string.Empty;

        public override string DataSource => new SqlCeConnectionStringBuilder(mConnectionString).DataSource;

        public override string ServerVersion => "4.0";

        public override ConnectionState State => mState;

        /// <summary>
        /// Opens when the database file exists and can be read, as the real engine requires.
        /// </summary>
        public override void Open()
        {
            if (mState == ConnectionState.Open)
                throw new InvalidOperationException("The connection is already open.");
            var path = DataSource;
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("The connection string names no Data Source.");
            if (!File.Exists(path))
                throw new SqlCeException("The database file cannot be found. Check the path to the database. [ Data Source = " + path + " ]");
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                }
            }
            catch (IOException ex)
            {
                throw new SqlCeException("The database file cannot be opened: " + ex.Message);
            }
            mState = ConnectionState.Open;
        }

        public override void Close()
        {
            mState = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("SQL Server Compact has one database per file.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new SqlCeException(SqlCeCommand.NoEngineMessage);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(null, this);
        }
    }
}
