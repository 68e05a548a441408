/*
 * Counts rows table by table in the source SqlCe database and in the migrated SQL Server database,
 * using the connection strings and readiness flag from DatabasePreparationBase. The outcome is
 * recorded as Success or Failed, with a message, on VerificationInfo rather than returned. The
 * guard returns early when data is missing, and errors inside the comparison are caught and turned
 * into a Failed status. Tables are listed from the source catalog only, so extra tables in the
 * destination are not checked.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using RENRIVAN.DbMigration.DataAccess.Models;
using RENRIVAN.DbMigration.DataAccess.Repositories;

namespace RENRIVAN.DbMigration.DataAccess.Verification
{
    /// <summary>
    /// Checks a finished migration: every source table must hold as many rows in the migrated .mdf
    /// as in the .sdf. The outcome goes to VerificationInfo.
    /// </summary>
    internal class VerifierRepository : DatabasePreparationBase, IVerifierRepository
    {
        public VerifierRepository(VerificationInfo verificationInfo) : base(verificationInfo)
        {
        }

        /// <summary>
        /// Progress ids: 800+n for the n-th table.
        /// </summary>
        public void DoVerifyDatabaseContent()
        {
            // Both the verification connection string and the readiness flag are required. Without
            // them nothing is opened and the status is Failed at once.
            if (VerificationConnectionString == null || !IsReadyForDbOperation)
            {
                mLogger.Log("Given data is not enugh for any database operation");
                VerificationInfo.VarificationLastMessage = "Given data is not enugh for any database operation";
                VerificationInfo.VerificationStatus = ProcessingStatus.Failed;
                return;
            }

            var mismatches = new List<string>();
            try
            {
                using (var sourceConnection = new SqlCeConnection(SourceDbConnectionString))
                {
                    using (var destinationConnection = new SqlConnection(DestinationDbConnectionString))
                    {
                        // Both connections stay open for the whole loop, so each table costs two
                        // scalar queries rather than two connects.
                        sourceConnection.Open();
                        destinationConnection.Open();

                        var tableNames = new List<string>();
                        using (var getAllTablesCommand = new SqlCeCommand("SELECT table_name FROM information_schema.tables WHERE table_type = 'TABLE'", sourceConnection))
                        {
                            using (var getAllTablesReader = getAllTablesCommand.ExecuteReader())
                            {
                                while (getAllTablesReader.Read())
                                {
                                    tableNames.Add(getAllTablesReader["table_name"].ToString());
                                }
                            }
                        }

                        for (int i = 0; i < tableNames.Count; i++)
                        {
                            var tableName = tableNames[i];
                            // Ids start at 801: the third table, i = 2, reports 803.
                            mLogger.LogProgress("Verifying " + tableName, 800 + i + 1);
                            // One query text serves both engines, so a table must carry the same
                            // name in the destination. A name like a]b becomes [a]]b].
                            var countQuery = $"SELECT COUNT(*) FROM [{tableName.Replace("]", "]]")}]";
                            int sourceCount;
                            int destinationCount;
                            using (var sourceCommand = new SqlCeCommand(countQuery, sourceConnection))
                            {
                                // The unboxing cast expects an int. Any other result type throws
                                // InvalidCastException, which the catch below handles.
                                sourceCount = (int)sourceCommand.ExecuteScalar();
                            }
                            using (var destinationCommand = new SqlCommand(countQuery, destinationConnection))
                            {
                                destinationCount = (int)destinationCommand.ExecuteScalar();
                            }
                            // A mismatch is only noted, so the loop goes on and the message lists
                            // every differing table.
                            if (sourceCount != destinationCount)
                            {
                                mismatches.Add($"{tableName} ({sourceCount} rows, {destinationCount} migrated)");
                            }
                        }
                    }
                }

                if (mismatches.Count == 0)
                {
                    mLogger.Log("Database verification finished successfully.");
                    VerificationInfo.VarificationLastMessage = "Database migration and verification finished successfully.";
                    VerificationInfo.VerificationStatus = ProcessingStatus.Success;
                }
                else
                {
                    var message = "Error: verification found tables that differ: " + string.Join(", ", mismatches);
                    mLogger.Log(message);
                    VerificationInfo.VarificationLastMessage = message;
                    VerificationInfo.VerificationStatus = ProcessingStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a table absent from the destination, decides the outcome,
                // and mismatches already found are not reported.
                mLogger.Log("Error: verifying the migrated database failed: " + ex.Message);
                VerificationInfo.VarificationLastMessage = "Error: verifying the migrated database failed: " + ex.Message;
                VerificationInfo.VerificationStatus = ProcessingStatus.Failed;
            }
        }
    }
}
