// Stand-in for System.Data.SqlServerCe.SqlCeDataReader (SQL Server Compact 4.0). The stand-in has no
// query engine, so no reader is ever handed out; callers read it through the DbDataReader members.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public abstract class SqlCeDataReader : DbDataReader
    {
        internal SqlCeDataReader()
        {
        }
    }
}
