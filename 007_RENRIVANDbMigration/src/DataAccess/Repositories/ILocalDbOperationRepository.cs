/*
 * Operations that build a LocalDB database described by a CustomDatabase. Each bulk step takes a
 * connection string and the target and reports success as a bool. The two per-table
 * identity-insert methods instead take an existing SqlCommand and a table name.
 */
using RENRIVAN.DbMigration.DataAccess.Models;
using System.Data.SqlClient;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal interface ILocalDbOperationRepository
    {
        bool DeleteAndCreateDatabase(string connectionString, CustomDatabase db);

        bool CreateTableLists(string connectionString, CustomDatabase db);
        bool CreateTables(string connectionString, CustomDatabase db);
        bool SetAllTableIdentityInsertOn(string connectionString, CustomDatabase db);
        bool SetAllTablePrimaryKey(string connectionString, CustomDatabase db);
        bool SetAllTableConstraint(string connectionString, CustomDatabase db);
        bool SetAllTableIdentityInsertOff(string connectionString, CustomDatabase db);

        void SetCurrentTableIdentityInsertOn(SqlCommand command, string tableName);
        void SetCurrentTableIdentityInsertOff(SqlCommand command, string tableName);
    }
}
