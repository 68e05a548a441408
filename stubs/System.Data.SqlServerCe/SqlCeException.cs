// Stand-in for System.Data.SqlServerCe.SqlCeException (SQL Server Compact 4.0). Not the real engine.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// The error every stand-in member throws where the real engine would report one.
    /// </summary>
    public class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message)
        {
        }
    }
}
