/*
 * Builds and runs the SQL Server statements that set up an empty database with a fixed schema of
 * fifteen tables whose names start with PI. Two methods act on a server through a connection
 * string. One creates a database whose data and log files sit at given paths. The other, which is
 * private, drops a named database after a private existence check and after forcing other sessions
 * off it. Both catch exceptions and only log them. The other public methods only return T-SQL
 * text: the table definitions as one batch or one statement per table, the primary and unique
 * keys, the foreign keys, and IDENTITY_INSERT switches. Keys must be added after the tables, and
 * foreign keys after the keys, because each step refers to objects that the step before it
 * creates.
 */
using RENRIVAN.DbMigration.Common;
using RENRIVAN.DbMigration.DataAccess.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace RENRIVAN.DbMigration.DataAccess.Queries
{
    /// <summary>
    /// Every member is static and the logger is the only shared state, so callers use the class
    /// without creating an instance.
    /// </summary>
    internal class LocalDbQueryFactory
    {
        /// <summary>
        /// Fetched once, when the type is first used, and shared by every method below for progress
        /// and error messages.
        /// </summary>
        private static ILogger mLogger { get; } = LoggerManager.GetLogger();

        /// <summary>
        /// Makes a name safe to place between square brackets by doubling each closing bracket,
        /// which is the character that ends a bracketed identifier. A name like a]b becomes a]]b,
        /// and SQL Server reads it back as a]b. Null becomes an empty string here instead of
        /// throwing. Callers write the surrounding brackets themselves.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return (name ?? string.Empty).Replace("]", "]]");
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted string literal: O'Brien
        /// becomes O''Brien. Null becomes an empty string. It is used for logical file names and
        /// file paths, which CREATE DATABASE accepts only as literals written into the statement,
        /// not as command parameters.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Asks the server's catalog whether a database with the given name exists, passing the
        /// name as a parameter so it needs no escaping. COUNT(*) comes back as an int, hence the
        /// direct cast, and any count above zero means the database exists. The connection must
        /// already be open. Whether the match ignores case follows the server's collation.
        /// </summary>
        private static bool CheckIfDatabaseExists(SqlConnection connection,  CustomDatabase db)
        {
            using (var command = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @DatabaseName", connection))
            {
                command.Parameters.AddWithValue("@DatabaseName", db.DatabaseName);
                return (int)command.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// Runs the same check as the overload above but takes the bare name. DeleteDatabase uses
        /// this form.
        /// </summary>
        private static bool CheckIfDatabaseExists(SqlConnection connection, string databaseName)
        {
            using (var command = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @DatabaseName", connection))
            {
                command.Parameters.AddWithValue("@DatabaseName", databaseName);
                return (int)command.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// Drops the database named in db if it exists, opening its own connection from
        /// connectionString. It does nothing when the database is absent. Every failure, from
        /// connecting through to the drop itself, is caught and only logged, so the caller gets no
        /// signal either way. The connection has to be in a database other than the one being
        /// dropped, because a session cannot drop the database it is using.
        /// </summary>
        static void DeleteDatabase(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // The existence check comes first so that ALTER and DROP never run against a
                    // missing name. That would raise an error and send control to the catch block.
                    if (CheckIfDatabaseExists(connection, db.DatabaseName))
                    {
                        // Explicitly closing active connections before dropping the database
                        using (var command = new SqlCommand($"ALTER DATABASE [{QuoteIdentifier(db.DatabaseName)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", connection))
                        {
                            // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back the open transactions
                            // of other sessions and disconnects them. Without it, DROP DATABASE
                            // fails while any other connection is using the database. It has to
                            // run before the drop and on this same connection.
                            command.ExecuteNonQuery();
                        }

                        // Removes the database from the server. For an online database, SQL Server
                        // also deletes its data and log files on disk.
                        using (var command = new SqlCommand($"DROP DATABASE [{QuoteIdentifier(db.DatabaseName)}]", connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        // Logged only after both statements have succeeded. An exception from
                        // either one skips this line and goes straight to the catch.
                        mLogger.Log("Deleting the prevouse Database '" + db.DatabaseName + "'.");
                    }
                }
            }
            catch (Exception ex)
            {

                // Only the message is kept; the exception type and stack trace are not logged, and
                // the method then returns normally.
                mLogger.Log("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the same CREATE DATABASE text that CreateDatabase runs, without contacting a
        /// server. The data file and the log file get logical names made from Logic_FileName plus
        /// _data and _log. For example, with Logic_FileName Store, DataFilePath C:\Data\Store.mdf
        /// and LogFilePath C:\Data\Store.ldf, the statement names them Store_data and Store_log at
        /// those two paths.
        /// </summary>
        public static string CreateDatabaseQuery(CustomDatabase db)
        {
            return $@"CREATE DATABASE [{QuoteIdentifier(db.DatabaseName)}] ON PRIMARY (NAME = '{EscapeLiteral(db.Logic_FileName)}_data', FILENAME = '{EscapeLiteral(db.DataFilePath)}') LOG ON (NAME = '{EscapeLiteral(db.Logic_FileName)}_log', FILENAME = '{EscapeLiteral(db.LogFilePath)}')";
        }

        /// <summary>
        /// Creates the database described by db on the server reached through connectionString and
        /// reports the result as a bool. It returns true once the statement has run and false after
        /// any exception, whose message is logged. It does not check for an existing database
        /// first, so a name already in use makes the server reject the statement and the method
        /// returns false. The file paths are resolved by the server, so they must be valid on the
        /// server's machine.
        /// </summary>
        public static bool CreateDatabase(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // Builds the same text as CreateDatabaseQuery, so a change to one has to be
                    // repeated in the other. The name is bracket-quoted and the file values are
                    // escaped because this statement cannot take parameters.
                    using (var command = new SqlCommand($"CREATE DATABASE [{QuoteIdentifier(db.DatabaseName)}] ON PRIMARY (NAME = '{EscapeLiteral(db.Logic_FileName)}_data', FILENAME = '{EscapeLiteral(db.DataFilePath)}') LOG ON (NAME = '{EscapeLiteral(db.Logic_FileName)}_log', FILENAME = '{EscapeLiteral(db.LogFilePath)}')", connection))
                    {
                        // Blocks until the server has created both files. A bad path or missing
                        // permission surfaces here as an exception and is handled by the catch
                        // below.
                        command.ExecuteNonQuery();

                        mLogger.Log("Database '" + db.DatabaseName + "' has been created at '" + db.DataFilePath + "'.");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log("Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns a batch that turns IDENTITY_INSERT on for the tables that have an identity
        /// column. INSERT statements in the same session may then supply explicit ID values instead
        /// of letting the server number the rows. PISegmentationResults is left out because its
        /// SegmentationID is a plain int, not an identity. The setting belongs to the session, so
        /// the batch must run on the same connection as the inserts it is meant for.
        /// </summary>
        public static string CreateIdentityInsertOnQuery()
        {
            return $@"
                SET IDENTITY_INSERT [PIProjects] ON;
                SET IDENTITY_INSERT [PIPhContrastImages] ON;
                SET IDENTITY_INSERT [PIPalettes] ON;
                SET IDENTITY_INSERT [PIPaletteItem] ON;
                SET IDENTITY_INSERT [PIHolograms] ON;
                SET IDENTITY_INSERT [PIReconstructs] ON;
                SET IDENTITY_INSERT [PIPhaseMatrix] ON;
                SET IDENTITY_INSERT [PISegmentations] ON;
                SET IDENTITY_INSERT [PIReconstructedImages] ON;
                SET IDENTITY_INSERT [PIReconstructedImages] ON;
                SET IDENTITY_INSERT [PIGroups] ON;
                SET IDENTITY_INSERT [PIFrames] ON;
                SET IDENTITY_INSERT [PIPanoramas] ON;
                SET IDENTITY_INSERT [PIPanoramaHolograms] ON;
                SET IDENTITY_INSERT [PIFlsImages] ON;
                ";
        }

        /// <summary>
        /// Mirrors CreateIdentityInsertOnQuery, listing the same tables in the same order, to hand
        /// ID numbering back to the server. While IDENTITY_INSERT is on, every insert into that
        /// table must supply an explicit ID, so turning it off lets later inserts on the same
        /// connection omit the ID again.
        /// </summary>
        public static string CreateIdentityInsertOffQuery()
        {
            return $@"
                SET IDENTITY_INSERT [PIProjects] OFF;
                SET IDENTITY_INSERT [PIPhContrastImages] OFF;
                SET IDENTITY_INSERT [PIPalettes] OFF;
                SET IDENTITY_INSERT [PIPaletteItem] OFF;
                SET IDENTITY_INSERT [PIHolograms] OFF;
                SET IDENTITY_INSERT [PIReconstructs] OFF;
                SET IDENTITY_INSERT [PIPhaseMatrix] OFF;
                SET IDENTITY_INSERT [PISegmentations] OFF;
                SET IDENTITY_INSERT [PIReconstructedImages] OFF;
                SET IDENTITY_INSERT [PIReconstructedImages] OFF;
                SET IDENTITY_INSERT [PIGroups] OFF;
                SET IDENTITY_INSERT [PIFrames] OFF;
                SET IDENTITY_INSERT [PIPanoramas] OFF;
                SET IDENTITY_INSERT [PIPanoramaHolograms] OFF;
                SET IDENTITY_INSERT [PIFlsImages] OFF;
                ";
        }

        /// <summary>
        /// Returns all fifteen CREATE TABLE statements as one batch. The tables get identity
        /// columns but no keys yet. CreatePrimaryKeyQuery and then CreateConstraintQuery add the
        /// keys and must run afterwards, in that order. Each CREATE TABLE fails if its table
        /// already exists, so the batch expects an empty database, such as one just made by
        /// CreateDatabase.
        /// </summary>
        public static string CreateTablesQuery()
        {
            // The column definitions match CreateTableListQuery statement for statement, so a
            // column change has to be made in both places. In PIFrames, Type defaults to 1 and
            // ChangeTime to the server's current time, so inserts that leave out ChangeTime still
            // satisfy its NOT NULL.
            return $@"
                CREATE TABLE [PIProjects] (
                  [ProjectID] int IDENTITY (1,1) NOT NULL
                , [Name] nvarchar(700) NOT NULL
                , [CreateDateTime] datetime NULL
                , [Experiment] uniqueidentifier NULL
                );
                
                CREATE TABLE [PIPhContrastImages] (
                  [PhContrastImageID] int IDENTITY (1,1) NOT NULL
                , [CreateDateTime] datetime NULL
                , [Lens] smallint NULL
                , [ImageType] smallint NULL
                , [StretchX] float NULL
                , [StretchY] float NULL
                , [OffsetX] int NULL
                , [OffsetY] int NULL
                , [FilterType] smallint NULL
                );
                
                CREATE TABLE [PIPalettes] (
                  [PaletteID] int IDENTITY (1,1) NOT NULL
                , [Common] smallint NULL
                , [Name] nvarchar(50) NULL
                );
                
                CREATE TABLE [PIPaletteItem] (
                  [PaletteItemID] int IDENTITY (1,1) NOT NULL
                , [Position] int NULL
                , [R] int NULL
                , [G] int NULL
                , [B] int NULL
                , [PaletteID] int NOT NULL
                , [Width] tinyint NULL
                );
                
                CREATE TABLE [PIHolograms] (
                  [HologramID] int IDENTITY (1,1) NOT NULL
                , [CreateDateTime] datetime NULL
                , [LaserWaveLength] smallint NULL
                , [Lens] smallint NULL
                , [ExposureTime] float NULL
                , [Gain] float NULL
                , [QualityMean] float NULL
                , [QualitySD] float NULL
                , [RefIndexObject] float NULL
                , [RefIndexMedium] float NULL
                , [CameraPixelSize] float NULL
                , [RelativeImagePlacementCenterX] float NULL
                , [RelativeImagePlacementCenterY] float NULL
                , [MicroscopeType] smallint NULL
                , [XYScaleFactor] float NULL
                , [RelativeImageSizeK] float NULL
                , [RelativeImageSizeM] float NULL
                , [RelativeAFCenterX] float NULL
                , [RelativeAFCenterY] float NULL
                , [RelativeAFSizeK] float NULL
                , [RelativeAFSizeM] float NULL
                , [NoObjectHologramID] int NULL
                , [ReconstructionFocalLength] float NULL
                , [ImageWidth] int NULL
                , [ImageHeight] int NULL
                , [ImageMinSizeFocalDistance] float NULL
                , [ImageMaxSizeFocalDistance] float NULL
                , [UmPerPixel] float NULL
                , [Quadrant] int NULL
                , [ReferenceHologramID] int NULL
                );
                
                CREATE TABLE [PIReconstructs] (
                  [ReconstructID] int IDENTITY (1,1) NOT NULL
                , [HologramID] int NULL
                , [Magnification] float NULL
                , [AutoFocus] smallint NULL
                , [FocalDistance] float NULL
                , [AutoCutting] smallint NULL
                , [CutX] int NULL
                , [CutY] int NULL
                , [RelativeCutSize] float NULL
                );
                
                CREATE TABLE [PIPhaseMatrix] (
                  [PhaseMatrixID] int IDENTITY (1,1) NOT NULL
                , [ReconstructID] int NOT NULL
                , [Width] int NULL
                , [Height] int NULL
                , [Magnification] float NULL
                , [FocalDistance] float NULL
                , [CutX] int NULL
                , [CutY] int NULL
                , [FocusX] int NULL
                , [FocusY] int NULL
                , [FocusWidth] int NULL
                , [FocusHeight] int NULL
                , [MicronsPerPixel] float NULL
                );
                
                CREATE TABLE [PISegmentations] (
                  [SegmentationID] int IDENTITY (1,1) NOT NULL
                , [PhaseMatrixID] int NULL
                , [Revision] int NULL
                , [ThresholdMethod] int NULL
                , [ThresholdMethodAdaptiveGaussian] int NULL
                , [ThresholdLevel] int NULL
                , [MinObjectSize] int NULL
                , [MaxObjectSize] int NULL
                , [CloseMarkers] int NULL
                , [PreSmooth] int NULL
                , [ManualSteps]  image NULL
                , [Threshold] float NULL
                , [Offset] float NULL
                , [CoreHeight] float NULL
                , [MinCellSize] int NULL
                , [MinCoreSize] int NULL
                , [Description] nvarchar(50) NULL
                , [BorderGaussianSize] int NULL
                , [BorderGaussianSigma] float NULL
                , [BorderOpenSize] int NULL
                , [BorderRecOpenSize] int NULL
                , [BorderLowerThreshold] float NULL
                , [CoreGaussianSize] int NULL
                , [CoreGaussianSigma] float NULL
                , [MergeBigCore] int NULL
                , [MergeNoCore] int NULL
                , [MergeSmall] int NULL
                , [MaxCoreRatio] float NULL
                );
                
                CREATE TABLE [PISegmentationResults] (
                  [SegmentationID] int NOT NULL
                , [NumberOfCells] int NULL
                , [Confluency] float NULL
                , [TotPhaseShift] float NULL
                , [NbrOfEdgeCells] int NULL
                );
                
                CREATE TABLE [PIReconstructedImages] (
                  [ReconstructedImageID] int IDENTITY (1,1) NOT NULL
                , [PhaseMatrixID] int NULL
                , [LowerBound] float NULL
                , [UpperBound] float NULL
                , [PaletteID] int NULL
                , [StretchX] float NULL
                , [StretchY] float NULL
                , [OffsetX] int NULL
                , [OffsetY] int NULL
                );
                
                CREATE TABLE [PIGroups] (
                  [GroupID] int IDENTITY (1,1) NOT NULL
                , [ProjectID] int NOT NULL
                , [Name] nvarchar(700) NOT NULL
                , [CreateDateTime] datetime NULL
                , [Type] smallint NULL
                , [FrameNumberCounter] int NULL
                );
                               
                CREATE TABLE [PIFrames] (
                  [FrameID] int IDENTITY (1,1) NOT NULL
                , [GroupID] int NOT NULL
                , [HologramID] int NULL
                , [PhContrastImageID] int NULL
                , [FlsChannelAID] int NULL
                , [FlsChannelBID] int NULL
                , [CreateDateTime] datetime NULL
                , [FrameNumber] int NULL
                , [Description] nvarchar(200) NULL
                , [Status] tinyint NULL
                , [Collection] int NULL
                , [Type] int DEFAULT (((1))) NULL
                , [Take] uniqueidentifier NULL
                , [GUID] uniqueidentifier NULL
                , [VesselName] nvarchar(200) NULL
                , [WellID] int NULL
                , [Product] nvarchar(50) NULL
                , [Software] nvarchar(50) NULL
                , [Serial] int NULL
                , [StageSerial] int NULL
                , [PosX] float NULL
                , [PosY] float NULL
                , [PosZ] float NULL
                , [WellPositionIndex] int NULL
                , [ChangeTime] datetime DEFAULT ((getdate())) NOT NULL
                , [QualityValue] int NULL
                , [ObjectSizeValue] int NULL
                );
                CREATE TABLE [PIPanoramas] (
                  [PanoramaID] int IDENTITY (1,1) NOT NULL
                , [FrameID] int NULL
                , [Type] int NULL
                , [PosX] int NULL
                , [PosY] int NULL
                );
                
                CREATE TABLE [PIPanoramaHolograms] (
                  [PanoramaHologramID] int IDENTITY (1,1) NOT NULL
                , [PanoramaID] int NOT NULL
                , [HologramID] int NOT NULL
                );
                
                CREATE TABLE [PIFlsImages] (
                  [FlsImageID] int IDENTITY (1,1) NOT NULL
                , [Channel] int NOT NULL
                , [ExposureTime] float NULL
                , [GainFactor] float NULL
                , [ExcitationWavelength] float NULL
                , [AlignM11] float NULL
                , [AlignM12] float NULL
                , [AlignM21] float NULL
                , [AlignM22] float NULL
                , [AlignOffsetX] float NULL
                , [AlignOffsetY] float NULL
                );
            ";
        }

        /// <summary>
        /// Returns the same fifteen table definitions as CreateTablesQuery, one statement per list
        /// entry and in the same order, so a caller can run and report on each table separately.
        /// Order does not affect success here, because no statement refers to another table; the
        /// references are added later by CreateConstraintQuery.
        /// </summary>
        public static List<string> CreateTableListQuery()
        {
            List<string> lstQuery = new List<string>();

            // PIProjects heads the chain of projects, groups and frames that CreateConstraintQuery
            // later links with foreign keys.
            string q1 = $@"CREATE TABLE [PIProjects] (
                  [ProjectID] int IDENTITY (1,1) NOT NULL
                , [Name] nvarchar(700) NOT NULL
                , [CreateDateTime] datetime NULL
                , [Experiment] uniqueidentifier NULL
                );";
            lstQuery.Add(q1);

            string q2 = $@"CREATE TABLE [PIPhContrastImages] (
                  [PhContrastImageID] int IDENTITY (1,1) NOT NULL
                , [CreateDateTime] datetime NULL
                , [Lens] smallint NULL
                , [ImageType] smallint NULL
                , [StretchX] float NULL
                , [StretchY] float NULL
                , [OffsetX] int NULL
                , [OffsetY] int NULL
                , [FilterType] smallint NULL
                );";
            lstQuery.Add(q2);

            string q3 = $@"CREATE TABLE [PIPalettes] (
                  [PaletteID] int IDENTITY (1,1) NOT NULL
                , [Common] smallint NULL
                , [Name] nvarchar(50) NULL
                );";
            lstQuery.Add(q3);

            string q4 = $@" CREATE TABLE [PIPaletteItem] (
                  [PaletteItemID] int IDENTITY (1,1) NOT NULL
                , [Position] int NULL
                , [R] int NULL
                , [G] int NULL
                , [B] int NULL
                , [PaletteID] int NOT NULL
                , [Width] tinyint NULL
                );";
            lstQuery.Add(q4);

            // NoObjectHologramID and ReferenceHologramID are plain ints. No foreign key in
            // CreateConstraintQuery ties them to other holograms, so nothing checks that they
            // point at existing rows.
            string q5 = $@" CREATE TABLE [PIHolograms] (
                  [HologramID] int IDENTITY (1,1) NOT NULL
                , [CreateDateTime] datetime NULL
                , [LaserWaveLength] smallint NULL
                , [Lens] smallint NULL
                , [ExposureTime] float NULL
                , [Gain] float NULL
                , [QualityMean] float NULL
                , [QualitySD] float NULL
                , [RefIndexObject] float NULL
                , [RefIndexMedium] float NULL
                , [CameraPixelSize] float NULL
                , [RelativeImagePlacementCenterX] float NULL
                , [RelativeImagePlacementCenterY] float NULL
                , [MicroscopeType] smallint NULL
                , [XYScaleFactor] float NULL
                , [RelativeImageSizeK] float NULL
                , [RelativeImageSizeM] float NULL
                , [RelativeAFCenterX] float NULL
                , [RelativeAFCenterY] float NULL
                , [RelativeAFSizeK] float NULL
                , [RelativeAFSizeM] float NULL
                , [NoObjectHologramID] int NULL
                , [ReconstructionFocalLength] float NULL
                , [ImageWidth] int NULL
                , [ImageHeight] int NULL
                , [ImageMinSizeFocalDistance] float NULL
                , [ImageMaxSizeFocalDistance] float NULL
                , [UmPerPixel] float NULL
                , [Quadrant] int NULL
                , [ReferenceHologramID] int NULL
                );";
            lstQuery.Add(q5);

            string q6 = $@" CREATE TABLE [PIReconstructs] (
                  [ReconstructID] int IDENTITY (1,1) NOT NULL
                , [HologramID] int NULL
                , [Magnification] float NULL
                , [AutoFocus] smallint NULL
                , [FocalDistance] float NULL
                , [AutoCutting] smallint NULL
                , [CutX] int NULL
                , [CutY] int NULL
                , [RelativeCutSize] float NULL
                );";
            lstQuery.Add(q6);

            string q7 = $@"CREATE TABLE [PIPhaseMatrix] (
                  [PhaseMatrixID] int IDENTITY (1,1) NOT NULL
                , [ReconstructID] int NOT NULL
                , [Width] int NULL
                , [Height] int NULL
                , [Magnification] float NULL
                , [FocalDistance] float NULL
                , [CutX] int NULL
                , [CutY] int NULL
                , [FocusX] int NULL
                , [FocusY] int NULL
                , [FocusWidth] int NULL
                , [FocusHeight] int NULL
                , [MicronsPerPixel] float NULL
                );";
            lstQuery.Add(q7);

            string q8 = $@"CREATE TABLE [PISegmentations] (
                  [SegmentationID] int IDENTITY (1,1) NOT NULL
                , [PhaseMatrixID] int NULL
                , [Revision] int NULL
                , [ThresholdMethod] int NULL
                , [ThresholdMethodAdaptiveGaussian] int NULL
                , [ThresholdLevel] int NULL
                , [MinObjectSize] int NULL
                , [MaxObjectSize] int NULL
                , [CloseMarkers] int NULL
                , [PreSmooth] int NULL
                , [ManualSteps] image NULL
                , [Threshold] float NULL
                , [Offset] float NULL
                , [CoreHeight] float NULL
                , [MinCellSize] int NULL
                , [MinCoreSize] int NULL
                , [Description] nvarchar(50) NULL
                , [BorderGaussianSize] int NULL
                , [BorderGaussianSigma] float NULL
                , [BorderOpenSize] int NULL
                , [BorderRecOpenSize] int NULL
                , [BorderLowerThreshold] float NULL
                , [CoreGaussianSize] int NULL
                , [CoreGaussianSigma] float NULL
                , [MergeBigCore] int NULL
                , [MergeNoCore] int NULL
                , [MergeSmall] int NULL
                , [MaxCoreRatio] float NULL
                );";
            lstQuery.Add(q8);

            // PISegmentationResults has no identity column. The caller writes SegmentationID,
            // which becomes both the table's primary key and its link to PISegmentations, so each
            // segmentation has at most one result row.
            string q9 = $@"CREATE TABLE [PISegmentationResults] (
                  [SegmentationID] int NOT NULL
                , [NumberOfCells] int NULL
                , [Confluency] float NULL
                , [TotPhaseShift] float NULL
                , [NbrOfEdgeCells] int NULL
                );";
            lstQuery.Add(q9);

            string q10 = $@"CREATE TABLE [PIReconstructedImages] (
                  [ReconstructedImageID] int IDENTITY (1,1) NOT NULL
                , [PhaseMatrixID] int NULL
                , [LowerBound] float NULL
                , [UpperBound] float NULL
                , [PaletteID] int NULL
                , [StretchX] float NULL
                , [StretchY] float NULL
                , [OffsetX] int NULL
                , [OffsetY] int NULL
                );";
            lstQuery.Add(q10);

            string q11 = $@" CREATE TABLE [PIGroups] (
                  [GroupID] int IDENTITY (1,1) NOT NULL
                , [ProjectID] int NOT NULL
                , [Name] nvarchar(700) NOT NULL
                , [CreateDateTime] datetime NULL
                , [Type] smallint NULL
                , [FrameNumberCounter] int NULL
                );";
            lstQuery.Add(q11);

            // PIFrames also holds HologramID, PhContrastImageID, FlsChannelAID and FlsChannelBID,
            // but only GroupID later gets a foreign key, so the other references are not checked
            // by the database. The Type and ChangeTime defaults match CreateTablesQuery.
            string q12 = $@"CREATE TABLE[PIFrames] (
                  [FrameID] int IDENTITY(1,1) NOT NULL
                , [GroupID] int NOT NULL
                , [HologramID] int NULL
                , [PhContrastImageID] int NULL
                , [FlsChannelAID] int NULL
                , [FlsChannelBID] int NULL
                , [CreateDateTime] datetime NULL
                , [FrameNumber] int NULL
                , [Description] nvarchar(200) NULL
                , [Status] tinyint NULL
                , [Collection] int NULL
                , [Type] int DEFAULT(((1))) NULL
                , [Take] uniqueidentifier NULL
                , [GUID] uniqueidentifier NULL
                , [VesselName] nvarchar(200) NULL
                , [WellID] int NULL
                , [Product] nvarchar(50) NULL
                , [Software] nvarchar(50) NULL
                , [Serial] int NULL
                , [StageSerial] int NULL
                , [PosX] float NULL
                , [PosY] float NULL
                , [PosZ] float NULL
                , [WellPositionIndex] int NULL
                , [ChangeTime] datetime DEFAULT((getdate())) NOT NULL
                , [QualityValue] int NULL
                , [ObjectSizeValue] int NULL
                );";
            lstQuery.Add(q12);

            string q13 = $@"CREATE TABLE [PIPanoramas] (
                  [PanoramaID] int IDENTITY (1,1) NOT NULL
                , [FrameID] int NULL
                , [Type] int NULL
                , [PosX] int NULL
                , [PosY] int NULL
                );";
            lstQuery.Add(q13);

            string q14 = $@"CREATE TABLE [PIPanoramaHolograms] (
                  [PanoramaHologramID] int IDENTITY (1,1) NOT NULL
                , [PanoramaID] int NOT NULL
                , [HologramID] int NOT NULL
                );";
            lstQuery.Add(q14);

            string q15 = $@"CREATE TABLE [PIFlsImages] (
                  [FlsImageID] int IDENTITY (1,1) NOT NULL
                , [Channel] int NOT NULL
                , [ExposureTime] float NULL
                , [GainFactor] float NULL
                , [ExcitationWavelength] float NULL
                , [AlignM11] float NULL
                , [AlignM12] float NULL
                , [AlignM21] float NULL
                , [AlignM22] float NULL
                , [AlignOffsetX] float NULL
                , [AlignOffsetY] float NULL
                );";
            lstQuery.Add(q15);

            return lstQuery;
        }


        /// <summary>
        /// Returns the key batch, which must run after the tables exist and before
        /// CreateConstraintQuery. It adds a primary key on the ID column of each of the fifteen
        /// tables, then UNIQUE constraints. These allow one phase matrix per reconstruct and one
        /// segmentation per phase matrix, require group names to be unique within a project, and
        /// require frame GUIDs to be unique. A SQL Server UNIQUE constraint admits only one NULL,
        /// so at most one PISegmentations row may have a NULL PhaseMatrixID and at most one
        /// PIFrames row a NULL GUID. Adding a key fails if rows already loaded hold duplicate
        /// values.
        /// </summary>
        public static string CreatePrimaryKeyQuery()
        {
            return $@"
                ALTER TABLE [PIProjects] ADD CONSTRAINT [PK_Projects] PRIMARY KEY ([ProjectID]);
                ALTER TABLE [PIPhContrastImages] ADD CONSTRAINT [PK_PhContrastImages] PRIMARY KEY ([PhContrastImageID]);
                ALTER TABLE [PIPalettes] ADD CONSTRAINT [PK_PIPalettes] PRIMARY KEY ([PaletteID]);
                ALTER TABLE [PIPaletteItem] ADD CONSTRAINT [PK_PIPaletteItem] PRIMARY KEY ([PaletteItemID]);
                ALTER TABLE [PIHolograms] ADD CONSTRAINT [PK_Images] PRIMARY KEY ([HologramID]);
                ALTER TABLE [PIReconstructs] ADD CONSTRAINT [PK_PIReconstructs] PRIMARY KEY ([ReconstructID]);
                ALTER TABLE [PIPhaseMatrix] ADD CONSTRAINT [PK_PIPhaseMatrix_1] PRIMARY KEY ([PhaseMatrixID]);
                ALTER TABLE [PISegmentations] ADD CONSTRAINT [PK_Segmentations] PRIMARY KEY ([SegmentationID]);
                ALTER TABLE [PISegmentationResults] ADD CONSTRAINT [PK_SegmentationResults] PRIMARY KEY ([SegmentationID]);
                ALTER TABLE [PIReconstructedImages] ADD CONSTRAINT [PK_PIReconstructedImages] PRIMARY KEY ([ReconstructedImageID]);
                ALTER TABLE [PIGroups] ADD CONSTRAINT [PK_Groups] PRIMARY KEY ([GroupID]);
                ALTER TABLE [PIFrames] ADD CONSTRAINT [PK_Frames] PRIMARY KEY ([FrameID]);
                ALTER TABLE [PIPanoramas] ADD CONSTRAINT [PK_PIPanoramas] PRIMARY KEY ([PanoramaID]);
                ALTER TABLE [PIPanoramaHolograms] ADD CONSTRAINT [PK_PIPanoramaHolograms] PRIMARY KEY ([PanoramaHologramID]);
                ALTER TABLE [PIFlsImages] ADD CONSTRAINT [PK_PIFlsImages] PRIMARY KEY ([FlsImageID]);
                ALTER TABLE [PIReconstructs] ADD CONSTRAINT [IX_PIReconstructs] UNIQUE ([ReconstructID]);
                ALTER TABLE [PIPhaseMatrix] ADD CONSTRAINT [IX_PIPhaseMatrix] UNIQUE ([PhaseMatrixID]);
                ALTER TABLE [PIPhaseMatrix] ADD CONSTRAINT [IX_ReconstructID] UNIQUE ([ReconstructID]);
                ALTER TABLE [PISegmentations] ADD CONSTRAINT [IX_PhaseMatrixID] UNIQUE ([PhaseMatrixID]);
                ALTER TABLE [PIGroups] ADD CONSTRAINT [IX_Groups] UNIQUE ([ProjectID],[Name]);
                ALTER TABLE [PIFrames] ADD CONSTRAINT [IX_GUID] UNIQUE ([GUID]);
            ";
        }

        /// <summary>
        /// Returns the foreign-key batch. A FOREIGN KEY must reference a column covered by a
        /// primary key or UNIQUE constraint, which is why this batch runs after
        /// CreatePrimaryKeyQuery; run earlier, its statements fail. Every key uses ON DELETE NO
        /// ACTION, so deleting a parent row fails while any child still names it. For example, a
        /// PIGroups row cannot be deleted while a PIFrames row refers to it, so rows must be
        /// removed child first. New constraints also check existing rows, so any data already
        /// loaded has to match its parent rows.
        /// </summary>
        public static string CreateConstraintQuery()
        {
            // The links enforced here run from PIProjects to PIGroups to PIFrames to PIPanoramas
            // to PIPanoramaHolograms. They also run from PIHolograms to PIReconstructs to
            // PIPhaseMatrix to PISegmentations to PISegmentationResults. PIPanoramaHolograms also
            // points at PIHolograms, PIReconstructedImages points at both PIPhaseMatrix and
            // PIPalettes, and PIPaletteItem points at PIPalettes. PIPhContrastImages and
            // PIFlsImages get no foreign key in either direction.
            return $@"
            ALTER TABLE [PIProjects] ADD CONSTRAINT [FK_Projects_Projects] FOREIGN KEY ([ProjectID]) REFERENCES [PIProjects]([ProjectID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIPalettes] ADD CONSTRAINT [FK_PIPalettes_PIPalettes] FOREIGN KEY ([PaletteID]) REFERENCES [PIPalettes]([PaletteID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIPaletteItem] ADD CONSTRAINT [FK_PIPaletteItem_PIPalettes] FOREIGN KEY ([PaletteID]) REFERENCES [PIPalettes]([PaletteID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIReconstructs] ADD CONSTRAINT [FK_PIReconstructs_PIHolograms] FOREIGN KEY ([HologramID]) REFERENCES [PIHolograms]([HologramID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIPhaseMatrix] ADD CONSTRAINT [FK_PIPhaseMatrix_PIReconstructs] FOREIGN KEY ([ReconstructID]) REFERENCES [PIReconstructs]([ReconstructID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PISegmentations] ADD CONSTRAINT [FK_PISegmentations_PIPhaseMatrix] FOREIGN KEY ([PhaseMatrixID]) REFERENCES [PIPhaseMatrix]([PhaseMatrixID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PISegmentationResults] ADD CONSTRAINT [FK_PISegmentationResults_PISegmentationResults] FOREIGN KEY ([SegmentationID]) REFERENCES [PISegmentationResults]([SegmentationID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PISegmentationResults] ADD CONSTRAINT [FK_SegmentationResults_PISegmentations] FOREIGN KEY ([SegmentationID]) REFERENCES [PISegmentations]([SegmentationID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIReconstructedImages] ADD CONSTRAINT [FK_PIReconstructedImages_PIPalettes] FOREIGN KEY ([PaletteID]) REFERENCES [PIPalettes]([PaletteID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIReconstructedImages] ADD CONSTRAINT [FK_PIReconstructedImages_PIPhaseMatrix1] FOREIGN KEY ([PhaseMatrixID]) REFERENCES [PIPhaseMatrix]([PhaseMatrixID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIGroups] ADD CONSTRAINT [FK_Groups_Projects] FOREIGN KEY ([ProjectID]) REFERENCES [PIProjects]([ProjectID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIFrames] ADD CONSTRAINT [FK_Frames_Groups] FOREIGN KEY ([GroupID]) REFERENCES [PIGroups]([GroupID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIPanoramas] ADD CONSTRAINT [FK_PIPanoramas_PIFrames] FOREIGN KEY ([FrameID]) REFERENCES [PIFrames]([FrameID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIPanoramaHolograms] ADD CONSTRAINT [FK_PIPanoramaHolograms_PIHolograms] FOREIGN KEY ([HologramID]) REFERENCES [PIHolograms]([HologramID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
            ALTER TABLE [PIPanoramaHolograms] ADD CONSTRAINT [FK_PIPanoramaHolograms_PIPanoramas] FOREIGN KEY ([PanoramaID]) REFERENCES [PIPanoramas]([PanoramaID]) ON DELETE NO ACTION ON UPDATE NO ACTION;
        ";
        }
    }
}
