// Stand-in for System.Data.SqlServerCe.SqlCeCommand (SQL Server Compact 4.0). There is no query
// engine behind this stand-in: every execution on an open connection fails with SqlCeException.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        internal const string NoEngineMessage = "SQL Server Compact is not available: this build carries a stand-in without a query engine.";

        private SqlCeConnection mConnection;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            mConnection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return mConnection; }
            set { mConnection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection => throw new SqlCeException(NoEngineMessage);

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        public new SqlCeDataReader ExecuteReader()
        {
            CheckConnection();
            throw new SqlCeException(NoEngineMessage);
        }

        public override int ExecuteNonQuery()
        {
            CheckConnection();
            throw new SqlCeException(NoEngineMessage);
        }

        public override object ExecuteScalar()
        {
            CheckConnection();
            throw new SqlCeException(NoEngineMessage);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader();
        }

        /// <summary>
        /// The real SqlCeCommand returns a new SqlCeParameter and has a usable Parameters
        /// collection. Here both throw, so Database.CreateCommand fails on the first argument
        /// before the command runs.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            throw new SqlCeException(NoEngineMessage);
        }

        private void CheckConnection()
        {
            if (mConnection == null || mConnection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
        }
    }
}
