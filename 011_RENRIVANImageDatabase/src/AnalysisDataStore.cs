/*
 * Stores per-frame image analysis data in a single database file: segmentation settings, per-frame
 * result metrics and serialized cell lists. The file is backed by LocalDb as an attached file or
 * by SQL Server Compact, depending on the globally selected edition. Create builds the file with
 * three tables and their unique indexes, and Open starts a connection manager. Each Load and Save
 * method then opens a short-lived connection and queries it through PetaPoco. Save methods do a
 * read-then-update-or-insert keyed by a GUID or by a frame/setting GUID pair, and each save
 * advances a shared counter that periodically measures the file size and raises SizeWarningChanged
 * when the warning flips.
 */
using PetaPoco;
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Xml.Serialization;
using RENRIVAN.Common;
using System.Data.Common;
using System.Reflection;
using RENRIVAN.ImageDatabase.Utility;

namespace RENRIVAN.ImageDatabase
{ 
    /// <summary>
    /// Open must have succeeded before any Load or Save call, because those methods open their
    /// connections through the manager that Open creates.
    /// </summary>
    public class AnalysisDataStore
    {
        #region Variables
        /// <summary>
        /// Passed both to the connection manager and into the SQL Compact connection string,
        /// capping the database at 4000 MB.
        /// </summary>
        private const int MaxDatabaseSizeMB = 4000;
        private const int MaxBufferSizeKB = 4096;
        /// <summary>
        /// Size threshold for the SQL Compact branch of CheckSize; 2147483648 bytes is 2 * 1024 *
        /// 1024 * 1024.
        /// </summary>
        private const long SizeWarningLimitBytes = 2147483648L; // 2 GB
        // CheckSize is SLOW for large SDF; DO NOT CALL IN A TIMER
        private const int CheckSizeWriteLimit = 1000; 
        private IConnectionManager mDBConnectionHandler;
        private IDatabase mPDatabase;
        /// <summary>
        /// Counts CheckSize calls since the last measurement; Open seeds it and every measurement
        /// resets it to 0.
        /// </summary>
        private int mCheckSizeWriteCtr;
        #endregion
        #region Properties
        /// <summary>
        /// Raised only when a measurement changes SizeWarning, not on every check.
        /// </summary>
        public event System.Action SizeWarningChanged;
        public string FilePath { get; private set; }
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Set only when a LocalDb database name is derived from a file named ads; it stays empty
        /// in every other case.
        /// </summary>
        public string CurrentAdsCashDbName { get; private set; }
        public bool SizeWarning { get; private set; }
        #endregion
        #region Constructor
        /// <summary>
        /// Only stores the path; the file is not touched until Open or Create runs.
        /// </summary>
        public AnalysisDataStore(string path)
        {
            FilePath = path;
            CurrentAdsCashDbName = string.Empty;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Picks the connection manager from the global edition: LocalDb attaches the file through
        /// SqlConnectionManager, and any other edition uses SqlCeConnectionManager. If Start
        /// throws, the manager is stopped and cleared and false is returned without touching
        /// IsOpen. On success the warning is reset and CheckSize runs once before IsOpen is set.
        /// </summary>
        public bool Open()
        {
            if(GlobalSetting.SelectedDatabase.Edition == DatabaseEdition.LocalDb.Edition)
            {
                mDBConnectionHandler = new SqlConnectionManager(FilePath, ConnectionType.AttachedFile);
                mDBConnectionHandler.MaxDatabaseSizeMB = MaxDatabaseSizeMB;
                mDBConnectionHandler.MaxBufferSizeKB = MaxBufferSizeKB;

                mPDatabase = mDBConnectionHandler.GetDatabase();
                // In the LocalDb branch the seeded 1000 becomes 1001 on Open's CheckSize, which is
                // still below 2000, so the first measurement happens only after 999 further calls.
                mCheckSizeWriteCtr = CheckSizeWriteLimit;
            }
            else
            {
                mDBConnectionHandler = new SqlCeConnectionManager(FilePath);
                mDBConnectionHandler.MaxDatabaseSizeMB = MaxDatabaseSizeMB;
                mDBConnectionHandler.MaxBufferSizeKB = MaxBufferSizeKB;

                mPDatabase = mDBConnectionHandler.GetDatabase();
                // In the SQL Compact branch the seeded 1000 becomes 1001 on Open's CheckSize,
                // which is not below 1000, so the file is measured immediately and the counter
                // resets to 0.
                mCheckSizeWriteCtr = CheckSizeWriteLimit;
            }

            try
            {
                mDBConnectionHandler.Start();
            }
            catch
            {
                // The manager is stopped and set to null, so a later Close skips it.
                mDBConnectionHandler.Stop();
                mDBConnectionHandler = null;
                return false;
            }

            SizeWarning = false;
            CheckSize();

            IsOpen = true;
            return true;
        }

        /// <summary>
        /// A second Close only clears IsOpen again, because the handler is already null after the
        /// first call. After Close, Load and Save have no handler to open a connection with.
        /// </summary>
        public void Close()
        {
            if (mDBConnectionHandler != null)
            {
                mDBConnectionHandler.Stop();
                mDBConnectionHandler = null;
            }
            IsOpen = false;
        }

        /// <summary>
        /// Builds a new database at FilePath without opening it; the edition decides between
        /// LocalDb preparation and a SQL Compact file. Open must still be called before loading or
        /// saving.
        /// </summary>
        public bool Create()
        {
            if(GlobalSetting.SelectedDatabase.Edition == DatabaseEdition.LocalDb.Edition)
                return PrepareADSLocalDB(FilePath);
            else
                return CreateDB(FilePath);
        }

        public List<ADSFrameSetting> LoadAllFrameSettings()
        {
            // Each call opens its own connection and disposes it on return, so no connection is
            // held between calls.
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                // PetaPoco wraps the existing connection; Fetch maps every row of ADSFrameSettings
                // to an object and returns an empty list for an empty table.
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 50;
                return petapocodb.Fetch<ADSFrameSetting>("select * from ADSFrameSettings");
            }
        }
        public ADSFrameSetting LoadFrameSetting(Guid setting)
        {
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 50;
                // Returns null when no row has this GUID; the unique index on GUID allows at most
                // one match.
                ADSFrameSetting result = petapocodb.FirstOrDefault<ADSFrameSetting>("select * from ADSFrameSettings where GUID=@0", setting);
                return result;
            }
        }

        /// <summary>
        /// Upsert keyed by GUID that modifies the caller's object: its GUID is overwritten with
        /// settingGuid and, when a row exists, its ID is set to that row's ID so Update targets it.
        /// The lookup and the write are separate statements on one connection.
        /// </summary>
        public void SaveFrameSetting(Guid settingGuid, ADSFrameSetting setting)
        {
            // Counts this write toward the periodic size measurement before anything is written.
            CheckSize();
            setting.GUID = settingGuid;
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 60;
                ADSFrameSetting dbFrameResult = petapocodb.FirstOrDefault<ADSFrameSetting>
                    ("SELECT * from ADSFrameSettings where GUID=@0", settingGuid);
                if (dbFrameResult != null)
                {
                    setting.ID = dbFrameResult.ID;
                    petapocodb.Update(setting);
                }
                else
                    petapocodb.Insert(setting);
            }
        }

        public ADSFrameResult LoadFrameResult(Guid frame, Guid setting)
        {
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 60;
                // Null when no result exists for this frame/setting pair; the unique index on
                // Frame and Setting allows at most one.
                var result = petapocodb.FirstOrDefault<ADSFrameResult>("select * from ADSFrameResults where Frame=@0 and Setting=@1", frame, setting);
                return result;
            }
        }

        public List<ADSFrameResult> LoadAllFrameResults()
        {
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 60;
                return petapocodb.Fetch<ADSFrameResult>("select * from ADSFrameResults");
            }
        }

        /// <summary>
        /// Finds existing frame result based on frame and setting GUIDs and updates or inserts.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="setting"></param>
        /// <param name="result"></param>
        public void SaveFrameResult(Guid frame, Guid setting, ADSFrameResult result)
        {
            CheckSize();
            result.Frame = frame;
            result.Setting = setting;
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 60;
                ADSFrameResult dbFrameResult = petapocodb.FirstOrDefault<ADSFrameResult>("SELECT * from ADSFrameResults where Frame=@0 and Setting=@1", frame, setting);
                if (dbFrameResult != null)
                {
                    // Copying the stored ID makes Update replace the existing row; an insert for
                    // the same pair would violate the unique Frame/Setting index.
                    result.ID = dbFrameResult.ID;
                    // NaN doubles are replaced with zero on both the update path and the insert
                    // path before writing.
                    CheckAndModifyAdsNaNData(result);
                    petapocodb.Update(result);
                }
                else
                {
                    CheckAndModifyAdsNaNData(result);
                    petapocodb.Insert(result);
                }
            }
        }
        /// <summary>
        /// Reflects over every public property of the result and sets to 0.0 any whose current
        /// value is a boxed double equal to NaN. A nullable double holding a value boxes to double
        /// and is handled too, while nulls and infinities are left as they are. A property holding
        /// NaN is therefore stored as 0, and one holding 1.5 is untouched.
        /// </summary>
        private void CheckAndModifyAdsNaNData(ADSFrameResult obj)
        {
            // Check the type of property that the class has 
            var properties = obj.GetType().GetProperties();
            foreach (var property in properties)
            {
                object val = property.GetValue(obj, null);
                if (val is double)
                {
                    var valDouble = (double)val;
                    if (Double.IsNaN(valDouble))
                    {
                        // db causes a crash due to the double value so assign a zero
                        valDouble = 0.0;
                        property.SetValue(obj,valDouble);
                    }  
                }
            }
        }
        /// <summary>
        /// Scans the same double-valued properties as CheckAndModifyAdsNaNData for NaN without
        /// changing the object.
        /// </summary>
        private void CheckAdsData(ADSFrameResult obj)
        {
            bool hasNan = false;
            // Check the type of property that the class has 
            var properties = obj.GetType().GetProperties();
            foreach (var property in properties)
            {
                object val = property.GetValue(obj, null);
                if (val is double)
                {
                    var valDouble = (double)val;
                    if (Double.IsNaN(valDouble))
                        hasNan = true;

                }
            }
        }

            /// <summary>
            /// Serializes an object with an XmlSerializer built for its runtime type. Null input
            /// gives an empty string, and if Serialize throws, the exception's text is returned in
            /// place of XML.
            /// </summary>
            private string ObjectToXml(object output)
        {
            string s = string.Empty;
            if (output != null)
            {
                XmlSerializer xss = new XmlSerializer(output.GetType());

                using (StringWriter sww = new StringWriter())
                {
                    try
                    {
                        xss.Serialize(sww, output);
                        s = sww.ToString();
                    }
                    catch (Exception ex)
                    {
                        s = ex.ToString();
                    }
                }
            }
            return s;
        }
        public ADSFrameCellList LoadFrameCellList(Guid frame, Guid setting)
        {
            using(var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 60;
                // Null when no cell list exists for this frame/setting pair.
                ADSFrameCellList result = petapocodb.FirstOrDefault<ADSFrameCellList>("select * from ADSFrameCellLists where Frame=@0 and Setting=@1", frame, setting);
                return result;
            }
        }

        public List<ADSFrameCellList> LoadAllFrameCellLists()
        {
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 60;
                List<ADSFrameCellList> resAll = petapocodb.Fetch<ADSFrameCellList>("select * from ADSFrameCellLists");
                return resAll;
            }
        }

        /// <summary>
        /// Finds existing cell list based on frame and setting GUIDs and updates or inserts.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="setting"></param>
        /// <param name="list"></param>
        public void SaveFrameCellList(Guid frame, Guid setting, ADSFrameCellList list)
        {
            // Same upsert pattern as SaveFrameResult but without NaN handling: the caller's list
            // gets Frame and Setting overwritten, and also its ID when a row already exists.
            CheckSize();

            list.Frame = frame;
            list.Setting = setting;
            using (var db = mDBConnectionHandler.OpenConnection())
            {
                var petapocodb = new Database(db.Connection);
                petapocodb.CommandTimeout = 60;
                ADSFrameCellList dbCellList = petapocodb.FirstOrDefault<ADSFrameCellList>("SELECT * from ADSFrameCellLists where Frame=@0 and Setting=@1", frame, setting);
                
                if (dbCellList != null)
                {
                    list.ID = dbCellList.ID; 
                    petapocodb.Update(list);
                }
                else
                    petapocodb.Insert(list);                
            }
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// Builds a SQL Server Compact connection string. For path C:\d\a.sdf it yields Data
        /// Source="C:\d\a.sdf"; LCID=1033; Max Database Size=4000; Max Buffer Size=4096.
        /// </summary>
        private string GetConnectionString(string path)
        {
            string result = "Data Source=\"" + path + "\"";
            result += "; LCID=1033";
            result += "; Max Database Size=" + MaxDatabaseSizeMB.ToString();
            result += "; Max Buffer Size=" + MaxBufferSizeKB.ToString();
            return result;
        }

        /// <summary>
        /// Increments the shared counter on every call and reads the file length only once the
        /// counter reaches the edition's limit, then resets it to 0. LocalDb measures the file
        /// every 2000 calls against 4 * 1024^3 bytes, and SQL Compact every 1000 calls against 2
        /// GB. If the file is missing, FileInfo.Length throws and the exception reaches the calling
        /// save method.
        /// </summary>
        private void CheckSize()
        {
            if (GlobalSetting.SelectedDatabase.Edition == DatabaseEdition.LocalDb.Edition)
            {
                if (++mCheckSizeWriteCtr < 2000)
                {
                    return;
                }
                bool sizeWarning = new FileInfo(FilePath).Length >= 4L * 1024 * 1024 * 1024; //test assume ldf file size smaller than mdf file size
                if (SizeWarning != sizeWarning)
                {
                    SizeWarning = sizeWarning;
                    if (SizeWarningChanged != null)
                        SizeWarningChanged();
                }
                // Resetting to 0 means later LocalDb measurements come every 2000 calls.
                mCheckSizeWriteCtr = 0;
            }
            else
            {
                if (++mCheckSizeWriteCtr < CheckSizeWriteLimit)
                {
                    return;
                }
                bool sizeWarning = new FileInfo(FilePath).Length >= SizeWarningLimitBytes;
                if (SizeWarning != sizeWarning)
                {
                    SizeWarning = sizeWarning;
                    if (SizeWarningChanged != null)
                        SizeWarningChanged();
                }
                // Resetting to 0 means later SQL Compact measurements come every 1000 calls.
                mCheckSizeWriteCtr = 0;
            }


        }

        /// <summary>
        /// Runs each statement in UpdateSQL independently. A failing statement, such as one adding
        /// a column that already exists, is logged and skipped so later statements still run. If
        /// the connection cannot be opened, the method logs and returns without running any
        /// statement.
        /// </summary>
        private void UpdateDB(string path)
        {
            var connectionString = GetConnectionString(path);
            using (SqlCeConnection dbConn = new SqlCeConnection(connectionString))
            {
                try
                {
                    dbConn.Open();
                }
                catch (SqlCeException ex)
                {
                    Console.WriteLine("ADS: Update failed at connect: " + ex.Message);
                    return;
                }
                foreach (var sql in UpdateSQL)
                {
                    try
                    {
                        using (SqlCeCommand cmd = new SqlCeCommand(sql, dbConn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        Console.WriteLine("ADS: Single update applied.");
                    }
                    catch (SqlCeException ex)
                    {
                        Console.WriteLine("ADS: Single update not applied (" + ex.Message + ")");
                        continue;
                    }
                }
                dbConn.Close();
            }
        }


        /// <summary>
        /// Works in two phases: SqlCeEngine creates the empty file, then one connection runs every
        /// CreateSQL statement in array order. A failure in either phase logs and returns false. A
        /// failure in the second phase leaves the new file in place with whatever tables were
        /// created before it.
        /// </summary>
        private bool CreateDB(string path)
        {
            var connectionString = GetConnectionString(path);
            using (SqlCeEngine engine = new SqlCeEngine(connectionString))
            {
                try
                {
                    engine.CreateDatabase();
                }
                catch (SqlCeException ex)
                {
                    Console.WriteLine("ADS: Create failed: " + ex.Message);
                    return false;
                }
            }
            using (SqlCeConnection dbConn = new SqlCeConnection(connectionString))
            {
                try
                {
                    dbConn.Open();

                    // Create a SqlCeCommand object and pass this query to the object's constructor argument.
                    foreach (var sql in CreateSQL)
                    {
                        using (SqlCeCommand cmd = new SqlCeCommand(sql, dbConn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (SqlCeException ex)
                {
                    Console.WriteLine("ADS: Create tables failed: " + ex.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Derives the LocalDb database name from the sanitized file name: ads becomes Ads_ plus
        /// the folder name HelperUtil.GetNthFolderName returns for 3, and any other name gets the
        /// Anl_ prefix. For C:\d\results.mdf, if sanitizing leaves results unchanged, the name is
        /// Anl_results and the log path is C:\d\results.ldf. Returns null when the sanitized name
        /// is empty.
        /// </summary>
        private LocalDbInfo PrepareADSLocalDbInfoFor(string path)
        {
            LocalDbInfo input = new LocalDbInfo();
            string resultDbName = HelperUtil.SanitizeStringWithNoSpace(Path.GetFileNameWithoutExtension(path));
            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileNameWithoutExtension(path);

            if (!string.IsNullOrEmpty(resultDbName))
            {
                // The comparison is case-sensitive and runs on the sanitized name, not the raw
                // file name.
                if (resultDbName == "ads")
                {
                    string nthFolderName = HelperUtil.GetNthFolderName(path, 3);
                    resultDbName = "Ads_" + nthFolderName;
                    CurrentAdsCashDbName = resultDbName;
                }
                else
                {
                    resultDbName = "Anl_" + resultDbName;
                }


                input.DataFileFullPath = path;
                // Built from the raw file name rather than the sanitized one, so the log file
                // keeps the data file's base name and folder.
                input.LogFileFullPath = directory + "\\" + fileName + ".ldf";
                input.DatabaseName = resultDbName;
                input.LocalDbConnectionString = RENRIVAN.ImageDatabase.Helper.LocalDbConnectionBuilder.GetLocalDbConnectionString();
                input.NewCreatedDbConnectionString = RENRIVAN.ImageDatabase.Helper.LocalDbConnectionBuilder.GetTheNewCreatedLocalDbConnectionString(path);
                input.LocalDbInitialConnectionString = RENRIVAN.ImageDatabase.Helper.LocalDbConnectionBuilder.GetLocalDbInitialConnectionString(resultDbName);
                return input;
            }
            return null;
        }

        /// <summary>
        /// Returns false when no database name could be derived or when LocalDbUtils reports
        /// failure; the same CreateSQL statements define the schema in both editions.
        /// </summary>
        private bool PrepareADSLocalDB(string path)
        {
            LocalDbInfo input = PrepareADSLocalDbInfoFor(path);
            if (input != null)
            {
                LocalDbUtils utils = new LocalDbUtils();
                bool response = utils.CreateADSLocalDb(input, CreateSQL);
                return response;
            }
            return false;
        }


        /// <summary>
        /// Schema for new databases, run in array order so that each unique index follows its
        /// table. The unique indexes on GUID and on Frame/Setting back the single-row lookups that
        /// the Save methods use to choose between update and insert.
        /// </summary>
        private static string[] CreateSQL = new string[]
        {
            @"CREATE TABLE [ADSFrameSettings] (
	[ID] int IDENTITY NOT NULL PRIMARY KEY,
[GUID] uniqueidentifier NOT NULL,
[SegmRevision] int NULL,
[SegmThresholdMethod] int NULL,
[SegmThresholdLevel] int NULL,
[SegmMinObjectSize] int NULL,
[SegmManualSteps] image NULL,
[SegmThresholdMethodAdaptiveGaussian] int NULL,
[SegmPreSmooth] int NULL,
[SegmCloseMarkers] int NULL,
[ThresholdOffset] int NULL
)",
            @"CREATE UNIQUE INDEX IDX_ADSFrameSettings
ON ADSFrameSettings
([GUID])",

            @"CREATE TABLE [ADSFrameResults] (
	[ID] int IDENTITY NOT NULL PRIMARY KEY,
[Frame] uniqueidentifier NOT NULL,
[Setting] uniqueidentifier NOT NULL,
[TimeStamp] datetime NOT NULL,
[HoloWidthPxl] int NOT NULL,
[HoloHeightPxl] int NOT NULL,
[HoloUmPerPxl] float NOT NULL,
[HoloWavelengthUm] float NOT NULL,
[HoloRefIndexObj] float NOT NULL,
[HoloRefIndexMed] float NOT NULL,
[CellCount] int NOT NULL,
[EdgeCellCount] int NOT NULL,
[CellCountPerMm2] float NOT NULL,
[ConfluencyPercent] float NOT NULL,
[TotalPhaseShift] float NOT NULL,
[MinPhaseShift] float NOT NULL,
[MaxPhaseShift] float NOT NULL,
[ThresholdLevel] int NULL,
[AvgTHICKNESSMAXUM] float NOT NULL,
[AvgTHICKNESSAVUM] float NOT NULL,
[AvgVOLUMEUM3] float NOT NULL,
[AvgAREAUM2] float NOT NULL,
[AvgPERIMETERUM] float NOT NULL,
[AvgBOXEDLENGTHUM] float NOT NULL,
[AvgBOXEDBREADTHUM] float NOT NULL,
[AvgECCENTRICITY] float NOT NULL,
[AvgIRREGULARITY] float NOT NULL,
[AvgHULLCONVEXITY] float NOT NULL,
[AvgSHAPECONVEXITY] float NOT NULL,
[AvgROUGHNESSAV] float NOT NULL,
[AvgROUGHNESSRMS] float NOT NULL,
[AvgROUGHNESSSKEW] float NOT NULL,
[AvgROUGHNESSKURT] float NOT NULL,
[AvgTEXTURECONTRAST] float NOT NULL,
[AvgTEXTUREHOMOGENEITY] float NOT NULL,
[AvgTEXTUREENTROPY] float NOT NULL,
[AvgTEXTUREENERGY] float NOT NULL,
[AvgTEXTUREMAXPROB] float NOT NULL,
[AvgTEXTURECLUSTERTENDENCY] float NOT NULL,
[AvgTEXTURECLUSTERSHADE] float NOT NULL,
[AvgTEXTURECORRELATIONINFO1] float NOT NULL,
[AvgTEXTURECORRELATIONINFO2] float NOT NULL,
[AvgTEXTURECORRELATION] float NOT NULL
)",
            @"CREATE UNIQUE INDEX IDX_ADSFrameResults
ON ADSFrameResults
([Frame], [Setting])",

            @"CREATE TABLE[ADSFrameCellLists] (
	[ID] int IDENTITY NOT NULL PRIMARY KEY,
[Frame] uniqueidentifier NOT NULL,
[Setting] uniqueidentifier NOT NULL,
[TimeStamp] datetime NOT NULL,
[Data] image NOT NULL
)",
            @"CREATE UNIQUE INDEX IDX_ADSFrameCellLists
ON ADSFrameCellLists
([Frame], [Setting])"
        };

        /// <summary>
        /// Adds ThresholdOffset and ThresholdLevel as nullable columns. CreateSQL already defines
        /// both, so on a file it created each statement fails and UpdateDB logs and skips it.
        /// </summary>
        private static string[] UpdateSQL = new string[]
        {
            @"ALTER TABLE [ADSFrameSettings]
   ADD [ThresholdOffset] int NULL",
            @"ALTER TABLE [ADSFrameResults]
   ADD [ThresholdLevel] int NULL"
        };
        #endregion
    }
}
