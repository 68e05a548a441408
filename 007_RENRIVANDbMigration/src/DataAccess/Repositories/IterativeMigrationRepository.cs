/*
 * Copies every row of a SQL Server Compact table into the same-named table of a SQL Server
 * database, taking column names from the source reader instead of a fixed list. ProcessTable opens
 * the destination, checks it for an identity column and counts the source rows. For each row it
 * builds a fresh SqlCommand that InsertRecord fills with a generated INSERT and runs, between the
 * base class's identity-insert calls when the table has an identity column. Errors are logged,
 * copied into MigrationInfo.LastMessage and returned as false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Text;
using RENRIVAN.DbMigration.DataAccess.Models;
using RENRIVAN.DbMigration.Common;



namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
     internal class IterativeMigrationRepository: MigrationRepositoryBase
    {
        public IterativeMigrationRepository(BaseMigrationInfo dbMigrationInfo):base(dbMigrationInfo)
        {

        }

        /// <summary>
        /// Returns true for a fully copied table and for an empty one, false on any exception. The
        /// source connection must already be open. Any table name is accepted, so the destination
        /// table needs every source column with a compatible type.
        /// </summary>
        public override bool ProcessTable(string tableName, SqlCeConnection connection, string customDbConnectionString)
        {
            bool procesResult = false;
            try
            {


                using (var dbConnection = new SqlConnection(customDbConnectionString))
                {
                    dbConnection.Open();

                    // Check if the table has an identity column
                    bool hasIdentityColumn = CheckForIdentityColumn(tableName, dbConnection);

                    // Count the number of rows
                    using (var getTableRowCountCommand = new SqlCeCommand($"SELECT COUNT(*) FROM {tableName}", connection))
                    {
                        // The count only chooses the empty or copy path and feeds the final log
                        // line; rows are not counted as they are inserted.
                        int tableRowsCount = (int)getTableRowCountCommand.ExecuteScalar();
                        if(tableRowsCount > 0)
                        {
                            mLogger.Log(string.Format("Table {0} has {1} row(s).", tableName, tableRowsCount));
                           ///Process non empty table
                            // Process the table data in a loop
                            using (var command = new SqlCeCommand($"SELECT * FROM {tableName}", connection))
                            {
                                mLogger.Log("Processing Table "+ tableName +" ...");
                                using (var reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        // One new command per row, so parameters from the previous
                                        // row never carry over. The identity calls and
                                        // InsertRecord share this command and the destination
                                        // connection.
                                        using (var insertCommand = new SqlCommand())
                                        {
                                            insertCommand.Connection = dbConnection;
                                            if (hasIdentityColumn)
                                            {
                                                //Set identity insert on
                                                SetCurrentTableIdentityInsertOn(insertCommand, tableName);
                                            }
                                            InsertRecord(insertCommand, reader, tableName);
                                            if (hasIdentityColumn)
                                            {
                                                SetCurrentTableIdentityInsertOff(insertCommand, tableName);
                                            }


                                        }
                                    }
                                    // The number logged is the count taken before reading, not a
                                    // tally of executed inserts.
                                    mLogger.Log(string.Format("Finished processing {0} table. {1} row(s) inserted in  {2} table.", tableName, tableRowsCount, tableName));
                                    procesResult = true;
                                }
                            }

                        }
                        else
                        {
                            /// Process empty table 
                            procesResult = true;
                            mLogger.Log("Table "+ tableName + " is empty ...");
                        }
                    }
                }
                return procesResult;
            }
            catch(Exception ex)
            {
                procesResult = false;
                mLogger.Log("Error: " +  ex.Message);
                // LastMessage carries the error to the caller in addition to the log.
                MigrationInfo.LastMessage= "Error: " + ex.Message;
                return procesResult;
            }


        }

        private void InsertRecord(SqlCommand command, SqlCeDataReader sourceReader, string tableName)
        {
            // Build the INSERT statement dynamically based on the table schema
            StringBuilder insertQuery = new StringBuilder();
            insertQuery.Append($"INSERT INTO {tableName} (");
            for (int i = 0; i < sourceReader.FieldCount; i++)
            {
                insertQuery.Append(sourceReader.GetName(i) + ", ");
            }
            insertQuery.Remove(insertQuery.Length - 2, 2); // Remove the trailing comma and space
            insertQuery.Append(") VALUES (");
            for (int i = 0; i < sourceReader.FieldCount; i++)
            {
                string columnName = sourceReader.GetName(i);
                var value = sourceReader[columnName];
                // A null ManualSteps is written as the NULL literal with no parameter. Every other
                // column passes DBNull through a parameter, which SQL Server also stores as NULL.
                if (columnName == "ManualSteps")
                {
                    // Check for image data
                    if (value != DBNull.Value)
                    {
                        // Set parameter with image data directly
                        SqlParameter parameter = new SqlParameter("@" + columnName, value);
                        command.Parameters.Add(parameter);
                        insertQuery.Append("@" + columnName + ", ");
                    }
                    else
                    {
                        insertQuery.Append("NULL, ");
                    }
                }
                else
                {
                    SqlParameter parameter = new SqlParameter("@" + columnName, value);
                    command.Parameters.Add(parameter);
                    insertQuery.Append("@" + columnName + ", ");
                }
            }
            insertQuery.Remove(insertQuery.Length - 2, 2); // Remove the trailing comma and space
            insertQuery.Append(");");

            command.CommandText = insertQuery.ToString();
            // Runs on the destination connection set by the caller; a type or constraint error
            // throws back into ProcessTable's catch.
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Counts destination columns of tableName whose IsIdentity property is 1, the same lookup
        /// as the customized repository; a null name yields false.
        /// </summary>
        private bool CheckForIdentityColumn(string tableName, SqlConnection connection)
        {
            using (var checkIdentityCommand = new SqlCommand(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS " +
                "WHERE TABLE_NAME = @tableName AND COLUMNPROPERTY(OBJECT_ID(TABLE_NAME), COLUMN_NAME, 'IsIdentity') = 1",
                connection))
            {
                checkIdentityCommand.Parameters.AddWithValue("@tableName", tableName ?? (object)DBNull.Value);
                int identityColumnCount = (int)checkIdentityCommand.ExecuteScalar();
                return identityColumnCount > 0;
            }
        }
    }
}
