// Stand-in for System.Data.SqlServerCe.SqlCeConnectionStringBuilder (SQL Server Compact 4.0).
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Parses "key=value;" pairs; DataSource is the "Data Source" key, the path of the .sdf file.
    /// </summary>
    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder()
        {
        }

        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { return TryGetValue("Data Source", out object value) ? value as string : string.Empty; }
            set { this["Data Source"] = value; }
        }
    }
}
