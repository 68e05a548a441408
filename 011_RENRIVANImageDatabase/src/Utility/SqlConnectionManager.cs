/*
 * Builds a LocalDB connection string from a database path and a PetaPoco Database on top of it
 * when constructed, then hands out wrapped SqlClient connections drawn from SqlSystemConnections.
 * SqlSystemConnections must be initialized before Start or OpenConnection is used. Start checks
 * that the file exists, opens a test connection and tries a repair if that fails, then checks
 * whether a second thread can also connect. OpenConnection returns null until Start succeeds. Each
 * connection it returns holds one reference on a SharedConnection, and that reference is dropped
 * by Dispose or, failing that, by the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using PetaPoco;
using RENRIVAN.Common;

namespace RENRIVAN.ImageDatabase.Utility
{
    public class SqlConnectionManager : IConnectionManager
    {
        private string mDBPath;
        private bool mIsStarted;
        private bool mSupportsMultiThreadConnect;
        private string mConnectionString;
        private IDatabase mPDatabase;
        private int mMaxBufferSizeKB;

        private object mLock = new object();

        // Shared connections kept per managed thread id.
        private Dictionary<int, SharedConnection> mPerThreadConnections = new Dictionary<int, SharedConnection>();

        // Values are accepted in the range [1 MB, 9000 MB].
        private int mMaxDatabaseSizeMB = 9000;

        /// <summary>
        /// Out-of-range assignments are dropped without error, so setting 0 or 12000 leaves the
        /// previous value in place.
        /// </summary>
        public int MaxDatabaseSizeMB
        {
            get
            {
                return mMaxDatabaseSizeMB;
            }
            set
            {
                if (mMaxDatabaseSizeMB != value &&
                    value > 0 &&
                    value <= 9000)
                {
                    mMaxDatabaseSizeMB = value;
                }
            }
        }

        /// <summary>
        /// Negative values are ignored. The field starts at 0 because it has no initializer.
        /// </summary>
        public int MaxBufferSizeKB
        {
            get
            {
                return mMaxBufferSizeKB;
            }
            set
            {
                if (mMaxBufferSizeKB != value &&
                    value >= 0)
                {
                    mMaxBufferSizeKB = value;
                }
            }
        }

        /// <summary>
        /// Defines per-process settings for connections to the database.
        /// </summary>
        /// <param name="connectionType">Define how to attach to the LocalDB for connection</param>
        public SqlConnectionManager(string dbPath, ConnectionType connectionType = ConnectionType.AttachedFile)
        {
            // Only null or empty is rejected here. Start is what checks that the file exists.
            if (string.IsNullOrEmpty(dbPath))
            {
                throw new ArgumentException("The database path cannot be null or empty.", "dbPath");
            }

            mDBPath = dbPath;

            // Only these two cases set mConnectionString. PrepareDatabase reads it next, so this
            // switch has to run first.
            switch (connectionType)
            {
                case ConnectionType.InitialCatalog:
                    PrepareConnectionStringInitialCatalog();
                    break;
                case ConnectionType.AttachedFile:
                    PrepareConnectionStringAttachedFile();
                    break;
            }

            // Handle specific detail of opening database before PetaPoco is constructed.
            PrepareDatabase();
        }

        private void PrepareConnectionStringAttachedFile()
        {
            string sDBPath = mDBPath;
            const int maxPoolSize = 1000;
            const int connectTimeout = 100;
            bool integratedSecurity = true;

            string dataSource = @"(LocalDB)\RenrivanLocalDb";
            // The path is inserted without quotes. For example, C:\Data\x.mdf gives "Data
            // Source=(LocalDB)\RenrivanLocalDb;AttachDbFilename=C:\Data\x.mdf;Integrated
            // Security=True;Max Pool Size=1000;Connect Timeout=100".
            mConnectionString = "Data Source=" + dataSource + ";" +
              @"AttachDbFilename=" + sDBPath + ";" +
              $"Integrated Security={integratedSecurity};" +
              $"Max Pool Size={maxPoolSize};" +
              $"Connect Timeout={connectTimeout}";
        }

        private void PrepareConnectionStringInitialCatalog()
        {
            // In this mode mDBPath is handed to DbPathCheck, and the name that comes back becomes
            // the Initial Catalog.
            string dbName = DbPathCheck.GetDatabaseNameFromXML(mDBPath);
            mConnectionString = Helper.LocalDbConnectionBuilder.GetLocalDbInitialConnectionString(dbName);
        }

        /// <summary>
        /// Called from the constructor, so PDatabase and GetDatabase return this instance even
        /// before Start runs.
        /// </summary>
        private void PrepareDatabase()
        {
            string sConnectionString = GetConnectionString();

            IDatabaseBuildConfiguration builder = DatabaseConfiguration.Build()
                .UsingConnectionString(sConnectionString)
                .UsingProvider<SqlServerDatabaseProvider>();

            mPDatabase = new Database(builder);
        }

        public IDatabase PDatabase
        {
            get { return mPDatabase; }
        }

        public string ConnectionString
        {
            get
            {
                return mConnectionString;
            }
        }

        /// <summary>
        /// Verifies that the database exists and that a connection to it can be opened,
        /// attempting a repair if it cannot.
        /// </summary>
        public void Start()
        {
            lock (mLock)
            {
                // Start can be called again. After a successful run, later calls return at once
                // until Stop clears the flag.
                if (mIsStarted)
                {
                    return;
                }

                // This checks mDBPath in both connection modes.
                if (!File.Exists(mDBPath))
                {
                    throw new Exception("Database file missing.");
                }

                // Verify connection is healthy
                IDbConnection conn = SqlSystemConnections.NewConnection();
                try
                {
                    // Connections from the factory have no connection string, so it is set before
                    // any open is attempted.
                    conn.ConnectionString = GetConnectionString();

                    // One repair and one further open are tried. Either failure throws and leaves
                    // mIsStarted false, so the next Start repeats every check.
                    if (!TryOpen(conn))
                    {
                        Console.WriteLine("Database corrupt or other connection error. Path: " + conn.ConnectionString);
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
                            throw new Exception("Failed to open database. Repair not attempted.");
                        }
                    }

                    // Determine if we can open another connection in a second thread.
                    mSupportsMultiThreadConnect = CanOpenConnectionInNewThread();
                }
                finally
                {
                    // The test connection is disposed through the factory even when an exception
                    // is thrown, so it does not count against the connection limit.
                    SqlSystemConnections.DisposeConnection(conn);

                }
                // Reached only after an open has succeeded.
                mIsStarted = true;

            } // lock
        }

        public void Stop()
        {
            lock (mLock)
            {
                if (!mIsStarted)
                {
                    return;
                }

                // Disposes every shared connection in the dictionary, whether or not callers still
                // hold references to it.
                foreach (var shared_conn in mPerThreadConnections.Values)
                {
                    shared_conn.Dispose();
                }
                mPerThreadConnections.Clear();

                mIsStarted = false;
            }

        }

        /// <summary>
        /// Each call creates a new SharedConnection, so two calls never share a physical
        /// connection. The factory's limit can make this throw when no released connection is left
        /// to dispose.
        /// </summary>
        public IWrappedDbConnection OpenConnection()
        {
            lock (mLock)
            {
                if (!mIsStarted)
                {
                    return null;
                }

                return new UserConnection(new SharedConnection(GetConnectionString()));
            }
        }

        /// <summary>
        /// Returns the stored string as built, whatever escapeDataSource is.
        /// </summary>
        public string GetConnectionString(bool escapeDataSource = false)
        {
            return mConnectionString;
        }

        public IDatabase GetDatabase()
        {
            return mPDatabase;
        }

        private bool CanOpenConnectionInNewThread()
        {
            bool open = false;
            // A separate thread tests whether a connection opens away from the thread that called
            // Start. Any exception is logged and leaves open false.
            Thread t = new Thread(() =>
            {
                IDbConnection conn = SqlSystemConnections.NewConnection();
                try
                {
                    conn.ConnectionString = GetConnectionString();
                    conn.Open();
                    if (conn.State == ConnectionState.Open)
                    {
                        open = true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("SqlConnectionHandler: Additional connection failed: " + e.Message);
                }
                finally
                {
                    SqlSystemConnections.DisposeConnection(conn);
                }

            });
            t.Start();
            // Join blocks until the probe ends, so the value of open read below is final.
            t.Join();

            return open;
        }

        /// <summary>
        /// Every failure, including an open that does not reach the Open state, is logged and
        /// returned as false rather than thrown.
        /// </summary>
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
            catch (Exception e)
            {
                Console.WriteLine("Failed to open database." + e.Message);
            }

            return open;
        }

        private bool VerifyAndRepair(IDbConnection conn)
        {
            bool repaired = false;

            try
            {
                // When the connection reports no database name, no repair is attempted and false
                // is returned. Exceptions from the repair are also turned into false.
                string name = conn.Database;
                if (!string.IsNullOrEmpty(name))
                {
                    repaired = Helper.LocalDbMaintenanceHelper.RepairDatabase(name);
                }

            }
            catch
            {
            }
            return repaired;
        }

        /// <summary>
        /// A class for dispensing references to a shared connection.  Use will 
        /// open a new connection when needed and then return that one until ALL references 
        /// are released.  At that point, the connection is disposed and the next Use
        /// opens a new one.  Typical usage is:
        /// 
        ///    SharedConnection shared;
        ///    IDbConnection cnn = shared.Use(); // call Release when done.
        /// 
        /// </summary>
        private class SharedConnection
        {
            private string mConnectionString;
            private object mLock = new object();
            /// <summary>
            /// Counts Use calls that have not yet been matched by Release.
            /// </summary>
            private int mCtr;
            private IDbConnection mDBConnection;

            public bool IsUsed
            {
                get
                {
                    return (mCtr > 0);
                }
            }

            public SharedConnection(string connectionString)
            {
                mConnectionString = connectionString;
            }

            public IDbConnection Use()
            {
                lock (mLock)
                {
                    // Only the first reference needs a connection. Later Use calls return the same
                    // object, so two Use calls leave mCtr at 2 with one connection.
                    if (mCtr == 0)
                    {
                        // We need a new connection only if this is the first reference.

                        // But first, try to reclaim the previous one.
                        //
                        if (mDBConnection == null || !SqlSystemConnections.ReclaimConnection(mDBConnection))
                        {
                            // Release below disposes the connection instead of releasing it, so
                            // ReclaimConnection finds nothing and a new connection is opened here.
                            mDBConnection = SqlSystemConnections.NewConnection();
                            mDBConnection.ConnectionString = mConnectionString;
                            // If Open throws, mCtr is not incremented and stays 0.
                            mDBConnection.Open();
                        }
                    }

                    mCtr += 1;

                    return mDBConnection;
                }
            }

            /// <summary>
            /// Opens a new connection on every call and stores it in mDBConnection without changing
            /// mCtr.
            /// </summary>
            public IDbConnection Use_My()
            {
                lock (mLock)
                {
                    mDBConnection = SqlSystemConnections.NewConnection();
                    mDBConnection.ConnectionString = mConnectionString;
                    mDBConnection.Open();
                    return mDBConnection;
                }
            }


            public void Release()
            {
                lock (mLock)
                {
                    // A Release when the count is already zero does nothing. The Release that
                    // takes the count to zero disposes the connection through the factory, which
                    // also removes it from the factory's lists.
                    if (mCtr > 0)
                    {
                        mCtr -= 1;
                        if (mCtr == 0)
                        {
                            SqlSystemConnections.DisposeConnection(mDBConnection);
                        }
                    }
                }
            }

            public void Dispose()
            {
                lock (mLock)
                {
                    // Disposes whatever the count is. When no connection was ever opened,
                    // mDBConnection is null and the factory skips it.
                    SqlSystemConnections.DisposeConnection(mDBConnection);
                }
            }
        }


        // Instances of this class share access to a common connection object.
        //
        private class UserConnection : IWrappedDbConnection, IDisposable
        {
            private SharedConnection mShared;

            // Use to access the shared context.
            // Note that any class  that wraps this object context and exposes it
            // through properties, such as IDataReader containers, then that 
            // class must be responsible for thread safety when using the resulting
            // objects.
            //
            public IDbConnection Connection { get; private set; } = null;

            public UserConnection(SharedConnection shared)
            {
                // A null shared connection throws, and Use then takes this wrapper's single
                // reference.
                mShared = shared ?? throw new ArgumentException();
                Connection = mShared.Use();
            }

            /// <summary>
            /// Runs only if Dispose was never called, and drops the reference from the finalizer
            /// thread.
            /// </summary>
            ~UserConnection()
            {
                Connection = null;
                mShared.Release();
            }

            public void Dispose()
            {
                // Connection is null after the first Dispose, so calling Dispose again cannot
                // release twice.
                if (Connection == null)
                {
                    return;
                }
                GC.SuppressFinalize(this);
                Connection = null;
                mShared.Release();
            }
        }

    }
}
