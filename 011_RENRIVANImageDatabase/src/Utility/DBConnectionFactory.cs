using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace RENRIVAN.ImageDatabase.Utility
{
    //
    // Simple factory for creating, and keeping track of IDbConnection instances.
    // Connections are closed, but not disposed.  In SqlCE an active (but closed)
    // connection holds an open file-handle on the DB file.
    //
    // There is no logic for sharing DbConnections for multiple threads -- the instance
    // returned by NewConnection belongs to the calling thread, and no other thread
    // will have access.
    //
    // Connections are not disposed until DisposeConnection or DisposeAll is called.
    //
    public class DBConnectionFactory
    {
        // Use to serialize update/access to internal lists
        //
        private object mLock = new object();

        // Connections that we've handed out but that we haven't been asked to release
        // Well have to remember to dispose these too.
        //

        private List<IDbConnection> mActiveConnections = new List<IDbConnection>();

        // Handed-out but released connections.  We'll dispose of them if we
        // need to make more space for new connections.
        //
        private List<IDbConnection> mReleasedConnections = new List<IDbConnection>();

        // How we create one of the given provider connection type
        private Func<IDbConnection> mConnectionFactory;

        // How many connections can remain open. 
        private int mConnectionLimit;

        /// <summary>
        /// Replaces the factory and limit under the lock, so NewConnection never sees a new factory
        /// paired with an old limit. A limit of zero or less disables the check in
        /// EnsureAvailableConnectionLocked.
        /// </summary>
        public void Configure(Func<IDbConnection> connectionFactory, int connectionLimit)
        {
            lock (mLock)
            {
                mConnectionFactory = connectionFactory;
                mConnectionLimit = connectionLimit;
            }
        }

        /// <summary>
        /// The connection is created without a connection string and is not opened; the caller sets
        /// both. It counts against the limit until it is disposed.
        /// </summary>
        public IDbConnection NewConnection()
        {
            lock (mLock)
            {
                // Must run before the new connection is added, or the limit check would count the
                // connection being created.
                EnsureAvailableConnectionLocked();
                IDbConnection connection = mConnectionFactory();
                mActiveConnections.Add(connection);
                return connection;
            }
        }

        /// <summary>
        /// Moves a handed-out connection to the released list without closing or disposing it, so
        /// it may be reclaimed later. An unknown or already released connection is ignored.
        /// </summary>
        public void ReleaseConnection(IDbConnection connection)
        {
            lock (mLock)
            {
                if (mActiveConnections.Remove(connection)) // returns false if 'connection' not in list
                {
                    mReleasedConnections.Add(connection);
                }
            }
        }

        // Move released connection back to the active connection list, and tell the caller
        // that it can keep using it.  This function returns false if the connection is
        // not in the released list (this means its already been disposed).
        //
        public bool ReclaimConnection(IDbConnection connection)
        {

            lock (mLock)
            {
                if (mReleasedConnections.Remove(connection)) // returns false if 'connection' not in list
                {
                    mActiveConnections.Add(connection);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// A null connection is ignored. The connection is removed from whichever list holds it and
        /// then disposed, so it is not disposed twice by DisposeAll.
        /// </summary>
        public void DisposeConnection(IDbConnection connection)
        {
            lock (mLock)
            {
                if (connection != null)
                {
                    mActiveConnections.Remove(connection);
                    mReleasedConnections.Remove(connection);
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposes active connections too, so any caller still holding one is left with a disposed
        /// object. Both lists end up empty.
        /// </summary>
        public void DisposeAll()
        {
            lock (mLock)
            {
                mReleasedConnections.ForEach((c) => c.Dispose());
                mReleasedConnections.Clear();

                mActiveConnections.ForEach((c) => c.Dispose());
                mActiveConnections.Clear();
            }
        }

        // Call this while we're holding mLock.  Make sure there's
        // at least one other connection available.  If the limit
        // has been reached and the released pool is not empty,
        // close/dispose the released connections.
        //
        private void EnsureAvailableConnectionLocked()
        {
            // Example: with a limit of 10, 7 active and 3 released give a total of 10, so the
            // limit is reached.
            int total = mActiveConnections.Count + mReleasedConnections.Count;

            if (mConnectionLimit > 0 && total >= mConnectionLimit)
            {
                if (mReleasedConnections.Any())
                {
                    // Frees room by disposing the released connections; active ones are left in use.
                    // This is why ReclaimConnection can later return false.
                    mReleasedConnections.ForEach((c) => c.Dispose());
                    mReleasedConnections.Clear();
                }
                else
                {
                    // With the limit reached and nothing released, no room can be made, so the
                    // request fails.
                    Console.WriteLine("DBConnections: No more available DB connections.");
                    throw new Exception("No more available DB connections");
                }
            }
        }

    }
}
