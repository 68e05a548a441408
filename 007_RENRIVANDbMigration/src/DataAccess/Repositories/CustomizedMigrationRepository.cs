/*
 * Copies the rows of one SQL Server Compact table, PISegmentations, into a SQL Server database.
 * ProcessTable overrides the base repository and turns away any other table name. For
 * PISegmentations it opens the destination connection, asks CheckForIdentityColumn whether the
 * destination table has an identity column, then counts and reads the source rows over the already
 * open SqlCeConnection it is given. DisplayData logs each row, the row is mapped column by column
 * into a PISegmentationsDto, and one parameterized INSERT per row writes it. Errors are logged and
 * reported as a false result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Text;
using System.Linq;
using RENRIVAN.DbMigration.DataAccess.Models;
using System.Data.SqlTypes;
using RENRIVAN.DbMigration.Common;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    /// <summary>
    /// Copies PISegmentations with a fixed column list; mLogger is not declared here and is reached
    /// through the base class.
    /// </summary>
    internal class CustomizedMigrationRepository : MigrationRepositoryBase
    {

        /// <summary>
        /// Hands the migration settings to the base constructor; this class keeps no state of its
        /// own.
        /// </summary>
        public CustomizedMigrationRepository(MigrationInfo dbMigrationInfo) : base(dbMigrationInfo)
        {
        }

        /// <summary>
        /// Returns false without touching either database when tableName is not exactly
        /// PISegmentations, and the match is case-sensitive. For that table it returns true both
        /// when all rows are copied and when the source table is empty, and false when any step
        /// throws. connection must already be open because commands run on it directly.
        /// customDbConnectionString is opened here and closed when the method leaves.
        /// </summary>
        public override bool ProcessTable(string tableName, SqlCeConnection connection, string customDbConnectionString)
        {
            bool processResult = false;
            mLogger.Log("Table is: " + tableName);
            if (tableName != "PISegmentations")
            {
                processResult = false;
                return processResult;
            }

            mLogger.Log("Table " + tableName + " is selected ");
            // Process the table data as needed
            try
            {
                // The destination connection lives for the whole table, so every row insert reuses
                // it. It is disposed on every exit, including when an exception jumps to the
                // catch.
                using (var dbConnection = new SqlConnection(customDbConnectionString))
                {
                    dbConnection.Open();
                    // Check if the table has an identity column
                    bool hasIdentityColumn = CheckForIdentityColumn(tableName, dbConnection);

                    // The table name is concatenated into the SQL text, so it must be a valid
                    // identifier in SQL Server Compact. The count only chooses between the empty
                    // path and the copy path.
                    using (var getTableRowCountCommand = new SqlCeCommand("SELECT COUNT(*) FROM " + tableName, connection))
                    {
                        // COUNT(*) comes back from SQL Server Compact as an int, so the direct
                        // cast works. A count of 0 takes the else branch and still reports
                        // success.
                        int tableRowsCount = (int)getTableRowCountCommand.ExecuteScalar();
                        if (tableRowsCount > 0)
                        {
                            mLogger.Log(string.Format("Table {0} has {1} row(s). Processing...", tableName, tableRowsCount));
                            /// Process non empty table
                            using (var command = new SqlCeCommand($"SELECT * FROM {tableName}", connection))
                            {
                                using (var reader = command.ExecuteReader())
                                {
                                    // Column names are captured once from the reader schema so
                                    // DisplayData can label each value of every row with the same
                                    // list.
                                    List<string> columnNames = new List<string>();
                                    for (var i = 0; i < reader.FieldCount; i++)
                                    {
                                        columnNames.Add(reader.GetName(i));
                                    }
                                    while (reader.Read())
                                    {
                                        // Every column of the row is logged before mapping, so the
                                        // last Row: block in the log shows the row that was being
                                        // handled when a failure occurs.
                                        DisplayData(reader, columnNames);

                                        // SegmentationID goes through Convert.ToInt32, so a DBNull
                                        // there throws. The exception ends the loop and the method
                                        // returns false; rows inserted before it stay in the
                                        // destination, because no transaction wraps the inserts. A
                                        // column name missing from the source reader also throws,
                                        // since every value is looked up by name.
                                        var dto = new PISegmentationsDto
                                        {
                                            SegmentationID = Convert.ToInt32(reader["SegmentationID"]),
                                            PhaseMatrixID = HelperUtil.GetDbNullableValue<int>(reader["PhaseMatrixID"]),
                                            Revision = HelperUtil.GetDbNullableValue<int>(reader["Revision"]),
                                            ThresholdMethod = HelperUtil.GetDbNullableValue<int>(reader["ThresholdMethod"]),
                                            ThresholdMethodAdaptiveGaussian = HelperUtil.GetDbNullableValue<int>(reader["ThresholdMethodAdaptiveGaussian"]),
                                            ThresholdLevel = HelperUtil.GetDbNullableValue<int>(reader["ThresholdLevel"]),
                                            MinObjectSize = HelperUtil.GetDbNullableValue<int>(reader["MinObjectSize"]),
                                            MaxObjectSize = HelperUtil.GetDbNullableValue<int>(reader["MaxObjectSize"]),
                                            PreSmooth = HelperUtil.GetDbNullableValue<int>(reader["PreSmooth"]),
                                            CloseMarkers = HelperUtil.GetDbNullableValue<int>(reader["CloseMarkers"]),
                                        };
                                        //Check for imagae non null data
                                        var imgStream = reader["ManualSteps"];
                                        // A non-null ManualSteps value is cast straight to byte[],
                                        // so the source column must hold binary data or the cast
                                        // throws into the catch.
                                        if (imgStream != DBNull.Value)
                                        {
                                            byte[] imageBytes = (byte[])imgStream;
                                            dto.ManualSteps = imageBytes;
                                            mLogger.Log("Image data retrieved successfully.");
                                        }
                                        else
                                        {
                                            dto.ManualSteps = null;
                                            mLogger.Log("Image data is null. Skipping...");
                                        }
                                        // Each of these values is read by column name through
                                        // HelperUtil.GetDbNullableValue. The type argument picks
                                        // the numeric type of the DTO field: double for Threshold,
                                        // Offset and CoreHeight, int for the size fields.
                                        dto.Threshold = HelperUtil.GetDbNullableValue<Double>(reader["Threshold"]);
                                        dto.Offset = HelperUtil.GetDbNullableValue<Double>(reader["Offset"]);
                                        dto.CoreHeight = HelperUtil.GetDbNullableValue<Double>(reader["CoreHeight"]);
                                        dto.MinCellSize = HelperUtil.GetDbNullableValue<int>(reader["MinCellSize"]);
                                        dto.MinCoreSize = HelperUtil.GetDbNullableValue<int>(reader["MinCoreSize"]);
                                        // These lines set Threshold, Offset and CoreHeight again
                                        // with the same values read as double.
                                        dto.Threshold = HelperUtil.GetDbNullableValue<double>(reader["Threshold"]) is var value && value != null ? (double?)value : null;
                                        dto.Offset = HelperUtil.GetDbNullableValue<double>(reader["Offset"]) is var value1 && value1 != null ? (double?)value1 : null;
                                        dto.CoreHeight = HelperUtil.GetDbNullableValue<double>(reader["CoreHeight"]) is var value2 && value2 != null ? (double?)value2 : null;
                                        // MinCoreSize is also assigned a second time from the same
                                        // column.
                                        dto.MinCoreSize = HelperUtil.GetDbNullableValue<int>(reader["MinCoreSize"]);
                                        // Description is taken through ToString instead of the
                                        // nullable helper, so it holds a string, not null, once
                                        // this line has run.
                                        dto.Description = reader["Description"].ToString();
                                        dto.BorderGaussianSize = HelperUtil.GetDbNullableValue<int>(reader["BorderGaussianSize"]);
                                        dto.BorderGaussianSigma= HelperUtil.GetDbNullableValue<double>(reader["BorderGaussianSigma"]);
                                        dto.BorderOpenSize= HelperUtil.GetDbNullableValue<int>(reader["BorderOpenSize"]);
                                        dto.BorderRecOpenSize= HelperUtil.GetDbNullableValue<int>(reader["BorderRecOpenSize"]);
                                        dto.BorderLowerThreshold= HelperUtil.GetDbNullableValue<Double>(reader["BorderLowerThreshold"]);
                                        dto.CoreGaussianSize= HelperUtil.GetDbNullableValue<int>(reader["CoreGaussianSize"]);
                                        dto.CoreGaussianSigma= HelperUtil.GetDbNullableValue<Double>(reader["CoreGaussianSigma"]);
                                        dto.MergeBigCore= HelperUtil.GetDbNullableValue<int>(reader["MergeBigCore"]);
                                        dto.MergeNoCore= HelperUtil.GetDbNullableValue<int>(reader["MergeNoCore"]);
                                        dto.MergeSmall= HelperUtil.GetDbNullableValue<int>(reader["MergeSmall"]);
                                        dto.MaxCoreRatio = HelperUtil.GetDbNullableValue<Double>(reader["MaxCoreRatio"]);
                                        // A new SqlCommand for each row keeps parameters from
                                        // accumulating across rows; reusing one command would need
                                        // Parameters cleared before each row.
                                        using (var insertCommand = new SqlCommand())
                                        {
                                            insertCommand.Connection = dbConnection;
                                            // Construct the insert command dynamically
                                            StringBuilder insertQuery = new StringBuilder();
                                            // SET IDENTITY_INSERT ON lets SegmentationID be
                                            // supplied explicitly when the destination column is
                                            // an identity column, which SQL Server otherwise
                                            // refuses. Sending ON and OFF in the same batch as the
                                            // INSERT switches the setting back after each row. SQL
                                            // Server allows only one table per session to have it
                                            // ON.
                                            if (hasIdentityColumn)
                                            {
                                                insertQuery.Append($"SET IDENTITY_INSERT {tableName} ON; ");
                                            }
                                             // Every field read into the DTO is written.
                                             insertQuery.Append($"INSERT INTO {tableName} (SegmentationID,PhaseMatrixID,Revision,ManualSteps," +
                                                $"ThresholdMethod,ThresholdMethodAdaptiveGaussian,ThresholdLevel,MinObjectSize,MaxObjectSize,CloseMarkers,PreSmooth," +
                                                $"Threshold,Offset,CoreHeight,MinCellSize,MinCoreSize,Description,BorderGaussianSize,BorderGaussianSigma," +
                                                $"BorderOpenSize,BorderRecOpenSize,BorderLowerThreshold,CoreGaussianSize,CoreGaussianSigma,MergeBigCore,MergeNoCore,MergeSmall,MaxCoreRatio) " +
                                                $"VALUES (@SegmentationID, " +
                                                $"@PhaseMatrixID, " +
                                                $"@Revision, " +
                                              $"CONVERT(VARBINARY(MAX), @ManualSteps), " +
                                                $"@ThresholdMethod, @ThresholdMethodAdaptiveGaussian, @ThresholdLevel, @MinObjectSize, @MaxObjectSize, @CloseMarkers, @PreSmooth, " +
                                                $"@Threshold, @Offset, @CoreHeight, @MinCellSize, @MinCoreSize, @Description, @BorderGaussianSize, @BorderGaussianSigma, " +
                                                $"@BorderOpenSize, @BorderRecOpenSize, @BorderLowerThreshold, @CoreGaussianSize, @CoreGaussianSigma, @MergeBigCore, @MergeNoCore, @MergeSmall, @MaxCoreRatio);");
                                            if (hasIdentityColumn)
                                            {
                                                insertQuery.Append($"SET IDENTITY_INSERT {tableName} OFF;");
                                            }


                                            // For an identity table the batch reads SET
                                            // IDENTITY_INSERT PISegmentations ON; INSERT INTO
                                            // PISegmentations (...) VALUES (...);SET
                                            // IDENTITY_INSERT PISegmentations OFF; for other
                                            // tables only the INSERT is sent.
                                            insertCommand.CommandText = insertQuery.ToString();

                                            // Add parameters
                                            insertCommand.Parameters.AddWithValue("@SegmentationID", dto.SegmentationID);
                                            // When the DTO value is null, boxing gives null and ??
                                            // substitutes DBNull.Value. AddWithValue with a plain
                                            // null leaves the parameter without a value, and SQL
                                            // Server reports it as not supplied. The same pattern
                                            // repeats for each optional column below.
                                            insertCommand.Parameters.AddWithValue("@PhaseMatrixID", (object)dto.PhaseMatrixID ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@Revision", (object)dto.Revision ?? DBNull.Value);
                                            // ManualSteps is already a reference type, so only the
                                            // DBNull side needs the object cast for ?? to compile.
                                            // The VALUES list then converts the parameter to
                                            // VARBINARY(MAX) on the server.
                                            insertCommand.Parameters.AddWithValue("@ManualSteps", dto.ManualSteps ?? (object)DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@ThresholdMethod", (object)dto.ThresholdMethod ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@ThresholdMethodAdaptiveGaussian", (object)dto.ThresholdMethodAdaptiveGaussian ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@ThresholdLevel", (object)dto.ThresholdLevel ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MinObjectSize", (object)dto.MinObjectSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MaxObjectSize", (object)dto.MaxObjectSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@CloseMarkers", (object)dto.CloseMarkers ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@PreSmooth", (object)dto.PreSmooth ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@Threshold", (object)dto.Threshold ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@Offset", (object)dto.Offset ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@CoreHeight", (object)dto.CoreHeight ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MinCellSize", (object)dto.MinCellSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MinCoreSize", (object)dto.MinCoreSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@Description", (object)dto.Description ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@BorderGaussianSize", (object)dto.BorderGaussianSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@BorderGaussianSigma", (object)dto.BorderGaussianSigma ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@BorderOpenSize", (object)dto.BorderOpenSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@BorderRecOpenSize", (object)dto.BorderRecOpenSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@BorderLowerThreshold", (object)dto.BorderLowerThreshold ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@CoreGaussianSize", (object)dto.CoreGaussianSize ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@CoreGaussianSigma", (object)dto.CoreGaussianSigma ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MergeBigCore", (object)dto.MergeBigCore ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MergeNoCore", (object)dto.MergeNoCore ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MergeSmall", (object)dto.MergeSmall ?? DBNull.Value);
                                            insertCommand.Parameters.AddWithValue("@MaxCoreRatio", (object)dto.MaxCoreRatio ?? DBNull.Value);
                                            // Execute the insert command
                                            insertCommand.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                            // Reached only after the reader has been read to the end without an
                            // exception, so true here means every source row was inserted.
                            processResult = true;
                        }
                        else
                        {
                            /// Process empty table 
                            mLogger.Log("Table " + tableName + " is empty. Skipping...");
                            processResult = true;
                        }
                    }
                }
                return processResult;

            }
            catch (Exception ex)
            {
                // Connection, count, read, cast and insert failures all land here. Only the
                // exception message is logged, not the stack trace.
                processResult = false;
                mLogger.Log("Error: " + ex.Message);
                return processResult;
            }
        }


        /// <summary>
        /// Writes one log entry per column as name: value, between a Row: header and a dashes line.
        /// Binary values appear as their object type text rather than their bytes. columnNames must
        /// come from the same reader so that index i names column i.
        /// </summary>
        private void DisplayData(SqlCeDataReader reader, List<string> columnNames)
        {
            mLogger.Log("Row:");
            for (int i = 0; i < reader.FieldCount; i++)
            {

                mLogger.Log(string.Format("{0}: {1}", columnNames[i], reader[i]));
            }
            mLogger.Log("------");
        }

        /// <summary>
        /// Counts the columns of tableName in the destination database whose COLUMNPROPERTY
        /// IsIdentity is 1; any count above zero means explicit key values need IDENTITY_INSERT.
        /// The name is sent as a parameter, and a null name becomes DBNull, which matches no row
        /// and yields false. OBJECT_ID resolves the unqualified name against the connection's
        /// default schema.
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
