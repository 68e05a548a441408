using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using PetaPoco;
using System.Diagnostics;

namespace RENRIVAN.ImageDatabase.Utility
{
    /// <summary>
    /// Manages all connections to SqlServerCE (SqlCe) database
    /// </summary>
    public class SqlCeConnectionManager : IConnectionManager
    {
        private object mLock = new object();
        private string mDBPath;
        private bool mIsStarted;
        private bool mSupportsMultiThreadConnect;

        private string mConnectionString;
        private IDatabase mPDatabase;

        private Dictionary<int, SharedConnection> mPerThreadConnections = 
            new Dictionary<int, SharedConnection>();


        /// <summary>
        /// The default of 4000 lies inside the allowed range of 0 to 4091.
        /// </summary>
        private int mMaxDatabaseSizeMB = 4000; // database size

        /// <summary>
        /// The size of the database in MB. Valid input is [0,4091]
        /// These are the limitations of original MicroSoft Sql Server CE 2005. 
        /// </summary>
        public int MaxDatabaseSizeMB
        {
            get { return this.mMaxDatabaseSizeMB; }
            set
            {
                // Values outside 0 to 4091 are ignored silently, and the previous value is kept.
                if (this.mMaxDatabaseSizeMB != value && value >= 0 && value < 4092)
                {
                    this.mMaxDatabaseSizeMB = value;
                }
            }
        }

        private int mMaxBufferSizeKB;

        /// <summary>
        /// THe max buffer size of the database. 
        /// </summary>
        public int MaxBufferSizeKB
        {
            get { return this.mMaxBufferSizeKB; }
            set
            {
                if (this.mMaxBufferSizeKB != value && value >= 0)
                {
                    this.mMaxBufferSizeKB = value;
                }
            }
        }

        /// <summary>
        /// Initiates a new instance of the class. 
        /// </summary>
        /// <param name="dbPath">File path to database</param>
        /// <exception cref="ArgumentException">dbPath is null or empty</exception>
        public SqlCeConnectionManager(string dbPath)
        {
            if (string.IsNullOrEmpty(dbPath))
            {
                throw new ArgumentException("The database path cannot be null or empty.", nameof(dbPath));
            }
            this.mDBPath = dbPath;
            // Settings changed after construction reach new connections through
            // GetConnectionString, but not the PetaPoco object built here.
            this.PrepareDatabase();
        }


        /// <summary>
        /// Preparing the database for connection with pettaPoco
        /// </summary>
        private void PrepareDatabase()
        {
            string connectionString = this.GetConnectionString();
            var dbConfig = DatabaseConfiguration.Build()
                .UsingConnectionString(connectionString)
                .UsingProvider<SqlServerCEDatabaseProviders>();
            this.mPDatabase = new PetaPoco.Database(dbConfig);

        }

        /// <summary>
        /// Starts the database connection manager. 
        /// This will verify/repair the database.
        /// </summary>
        /// <exception cref="Exception">Database file is missing.</exception>
        /// <exception cref="Exception">Database cannot be opened or corrupted and cannot be repaired.</exception>
        public void Start()
        {
            lock (this.mLock)
            {
                if (this.mIsStarted)
                {
                    return;
                }

                // The engine would otherwise be able to create a new empty file, so a missing file
                // is treated as an error.
                if (!File.Exists(this.mDBPath))
                {
                    throw new Exception("Database file missing.");
                }


                // verify/repair the database file
                // remember that the connection string is for the database-engine in general, 
                // not to the specific database itself. 
                IDbConnection conn = SqlCeSystemConnections.NewConnection();
                try
                {
                    conn.ConnectionString = this.GetConnectionString();
                    // One failed open triggers a verify. A repair is tried only when Verify
                    // reports damage, and then one more open is attempted.
                    if (!TryOpen(conn))
                    {
                        Console.WriteLine("Database corrupt or other connection error. Path: " +conn.ConnectionString);
                        if (VerifyAndRepair(conn))
                        {
                            if (TryOpen(conn))
                            {
                                Console.WriteLine("Database repaired and opened");
                            }
                            else
                            {
                                throw new Exception("Failed to open database. Repair attempted but unsuccessful");

                            }
                        }
                        else
                        {
                            throw new Exception(
                            "Failed to open database. Repair not attempted.");

                        }
                       
                    }
                    // This is probed once at start while the first test connection is still open,
                    // so a second concurrent connection is really tested.
                    this.mSupportsMultiThreadConnect = this.CanOpenConnectionInNewThread();
                }
                finally
                {
                    SqlCeSystemConnections.DisposeConnection(conn);
                }
                // mIsStarted is set only after a successful open. On any exception the manager
                // stays stopped and Start can be retried.
                this.mIsStarted = true;
            }
        }

        /// <summary>
        /// Stops the database connection manager. 
        /// </summary>
        /// <remarks>
        /// This is not really thread-safe, since Stop can be called 
        /// while connections are still executing. Normally, this is not a big issue, 
        /// as connections are only used for request-response and then thrown away.
        /// </remarks>
        public void Stop()
        {
            lock (this.mLock)
            {
                if (!this.mIsStarted)
                {
                    return;
                }
                // Connections still held by users are disposed here as well.
                foreach (var c in this.mPerThreadConnections.Values)
                {                    
                        c.Dispose();
                }
                this.mPerThreadConnections.Clear();

                this.mIsStarted = false;
            }
        }

        /// <summary>
        /// Opens a connection to the database
        /// </summary>
        /// <returns>Wrapped database connection</returns>
        public IWrappedDbConnection OpenConnection()
        {
            lock (this.mLock)
            {
                if (!this.mIsStarted)
                {
                    // Callers receive null rather than an exception when the manager is not
                    // started.
                    return null;
                }

                // Some versions of SqlServerCE supports more connections, but 3.5 at least 
                // do not. 
                // Verify using SqlCeSystemConnections.NewConnection

                int threadID = Thread.CurrentThread.ManagedThreadId;
                if (!this.mPerThreadConnections.TryGetValue(threadID, out SharedConnection shared))
                {
                    // In single-connection mode there is at most one shared connection. It is
                    // taken over from its thread only when it is idle, and otherwise this throws.
                    if (!this.mSupportsMultiThreadConnect && mPerThreadConnections.Any())
                    {

                        // We do not support more connections, but we do support to return reuse the first connection
                        // from another thread.
                        shared = this.mPerThreadConnections.First().Value;
                        if (shared.IsUsed)
                        {
                            throw new InvalidOperationException("Database does not support multi-thread connections");
                        }
                        else
                        {
                            shared.Dispose();
                        }
                        mPerThreadConnections.Clear();
                    }
                    shared = new SharedConnection(this.GetConnectionString());
                    this.mPerThreadConnections.Add(threadID, shared);
                }

                // Each caller gets its own handle. Dispose it to decrease the shared use count.
                return new UserConnection(shared);
            }
        }

        /// <summary>
        /// Returns a database-engine connection string for CE
        /// </summary>
        /// <param name="escapeDataSource"></param>
        /// <returns></returns>
        public string GetConnectionString(bool escapeDataSource = false)
        {
            string connectionString;
            // Hack to allow \" within the connection string
            if (escapeDataSource)
            {
                connectionString = "Data Source=\\\"" + this.mDBPath + "\\\"";
            }
            else
            {
                connectionString = "Data Source=\"" + this.mDBPath + "\"";
            }

            // Allowing developers to specify database-engine settings.
            if (MaxDatabaseSizeMB > 0)
                connectionString += "; Max Database Size=" + MaxDatabaseSizeMB.ToString();
            if (MaxBufferSizeKB > 0)
                connectionString += "; Max Buffer Size=" + MaxBufferSizeKB.ToString();
            // The lock timeout of 30000 is in milliseconds, which is 30 seconds.
            connectionString += ";default lock timeout=30000"; // we observe timeouts in R/W disks and have seen delays up to 3 seconds already..           
            // This has a side effect: the last string built is cached for ConnectionString,
            // including the escaped form.
            mConnectionString = connectionString;

            return connectionString;
        }

        /// <summary>
        /// Returns the petapoco database object. This can be used for
        /// single statements or ad-hoc queries like only fetching a 
        /// list of results.   
        /// </summary>
        /// <returns></returns>
        public IDatabase GetDatabase()
        {

            return this.mPDatabase;
        }


        #region Properties and private helper methods...

        /// <summary>
        /// The Petapoco database object
        /// </summary>
        public IDatabase PDatabase
        {
            get { return this.mPDatabase; }
        }

        public string ConnectionString
        {
            get { return this.mConnectionString; }
        }

        /// <summary>
        /// A new connection is created in a new thread to see if multiple threads
        /// is allowed to connect to the same database engine concurrently
        /// </summary>
        /// <returns></returns>
        private bool CanOpenConnectionInNewThread()
        {
            bool open = false;
            // A separate thread is used so the check covers connections from a different thread,
            // not reuse of a per-thread connection.
            Thread newTr = new Thread(() =>
            {
                IDbConnection conn = SqlCeSystemConnections.NewConnection();
                try
                {
                    conn.ConnectionString = this.GetConnectionString();
                    conn.Open();
                    if (conn.State == ConnectionState.Open)
                    {
                        open = true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("SqlCEConnectionHandler: Additional connection failed: " + e.Message);
                }
                finally
                {
                    SqlCeSystemConnections.DisposeConnection(conn);
                }
            });
            newTr.Start();
            // The call blocks until the probe ends, so open is read only after the thread
            // finishes.
            newTr.Join();
            return open;
        }

        /// <summary>
        /// Tries to open a connection and checks the connection state
        /// Handling exceptions
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        private bool TryOpen(IDbConnection conn)
        {
            bool open = false;
            try
            {
                conn.Open();
                if (conn.State != ConnectionState.Open)
                {
                    throw new Exception("Connection state is not opened");
                }

                open = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to open database." + ex.Message);
            }
            return open;
        }

        /// <summary>
        /// Verify the database-engine and repair it if necessary
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        private bool VerifyAndRepair(IDbConnection conn)
        {
            bool repaired = false;
            using (SqlCeEngine engine = new SqlCeEngine(conn.ConnectionString))
            {
                if (!engine.Verify())
                {
                    // Repair keeps every row it can recover. Rows it cannot read are lost.
                    engine.Repair(conn.ConnectionString, RepairOption.RecoverAllPossibleRows);
                    repaired = true;
                }
            }
            return repaired;
        }

        #endregion

        /// <summary>
        /// A connection used by UserConnects
        /// </summary>
        private class UserConnection : IWrappedDbConnection
        {
            public IDbConnection Connection
            {
                get;
                private set;
            }

            public UserConnection(SharedConnection shared)
            {
                if (shared == null) throw new ArgumentException();
                this.mShared = shared;
                this.Connection = this.mShared.Use();
            }

            /// <summary>
            /// The finalizer releases the shared count if Dispose was never called. It runs on the
            /// finalizer thread and takes the shared lock.
            /// </summary>
            ~UserConnection()
            {
                this.Connection = null;
                this.mShared.Release();
            }
            public void Dispose()
            {
                if (this.Connection == null)
                {
                    return;
                }
                GC.SuppressFinalize(this);
                // Clearing Connection makes ConnectionEnumerableWrap reject enumeration after
                // release.
                this.Connection = null;
                this.mShared.Release();
            }

            private SharedConnection mShared = null;
        }

        /// <summary>
        /// Internal shared connection class used for thread pooling-system
        /// </summary>
        private class SharedConnection
        {
            private string mConnectionString;
            public bool IsUsed { get => mCtr > 0; }
            private int mCtr;

            private object mLock = new object();
            IDbConnection mDBConnection;

            public SharedConnection(string connectionString)
            {
                this.mConnectionString = connectionString;
            }

            public IDbConnection Use()
            {
                lock (mLock)
                {
                    // A connection is obtained or reopened only on the change from unused to used.
                    // Further users share the same connection object.
                    if (this.mCtr == 0)
                    {
                        // Reclaims connection if of correct type and if it was expired (aka ok to reuse)
                        // Otherwise, it just won't bother
                        if (this.mDBConnection == null || !SqlCeSystemConnections.ReclaimConnection(this.mDBConnection))
                        {
                            this.mDBConnection = SqlCeSystemConnections.NewConnection();
                            this.mDBConnection.ConnectionString = this.mConnectionString;
                            this.mDBConnection.Open();

                        }
                    }
                    mCtr++;
                    return this.mDBConnection;
                }
            }

            public void Release()
            {
                lock (mLock)
                {
                    if (this.mCtr > 0)
                    {
                        this.mCtr--;
                        if (this.mCtr == 0)
                        {
                            // The underlying connection is handed back when the last user releases
                            // it, and Use may later reclaim it.
                            SqlCeSystemConnections.ReleaseConnection(this.mDBConnection);
                        }
                    }
                    else
                    {
                        Debug.Fail("Fatal problem: Ctr in sharedconnection got below 0..");
                    }
                }
            }

            public void Dispose()
            {

                lock (mLock)
                {

                      // This does not reset mCtr or clear mDBConnection. Only Stop and the
                      // connection takeover call it.
                      SqlCeSystemConnections.DisposeConnection(this.mDBConnection);
                    
                }
            }
        }
    }
}
