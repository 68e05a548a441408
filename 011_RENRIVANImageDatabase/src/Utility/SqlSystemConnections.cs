/*
 * Keeps one process-wide DBConnectionFactory that makes SqlClient SqlConnection objects, and
 * SqlConnectionManager draws all of its connections from it. Initialize must be called once,
 * before SqlConnectionManager.Start or any other member here. Every other member forwards to the
 * factory and throws InvalidOperationException while Initialize has not run.
 */
using System;
using System.Linq;

using System.Data;
using System.Data.SqlClient;

namespace RENRIVAN.ImageDatabase.Utility
{
    /// <summary>
    /// Provides access to a singleton instance of a DBConnectionFactory
    /// that is isolated from other providers.
    /// </summary>
    public static class SqlSystemConnections
    {
        /// <summary>
        /// Null until Initialize runs, and nothing here sets it back to null, so a second
        /// Initialize throws even after DisposeAll.
        /// </summary>
        private static DBConnectionFactory _connections = null;

        /// <summary>
        /// A connectionLimit of zero or less turns the factory's limit check off. Otherwise,
        /// reaching the limit disposes released connections, or throws when none are released.
        /// </summary>
        public static void Initialize(int connectionLimit)
        {
            if (_connections != null)
            {
                throw new InvalidOperationException("Already initialized");
            }

            _connections = new DBConnectionFactory();

            // Connections are created with no connection string. SqlConnectionManager sets one
            // before each Open.
            _connections.Configure(
                () => new SqlConnection(),
                connectionLimit);
        }

        public static IDbConnection NewConnection()
        {
            if (_connections == null)
            {
                throw new InvalidOperationException("Not initialized");
            }
            return _connections.NewConnection();
        }

        public static void ReleaseConnection(IDbConnection connection)
        {
            if (_connections == null)
            {
                throw new InvalidOperationException("Not initialized");
            }
            _connections.ReleaseConnection(connection);
        }

        public static bool ReclaimConnection(IDbConnection connection)
        {
            if (_connections == null)
            {
                throw new InvalidOperationException("Not initialized");
            }
            return _connections.ReclaimConnection(connection);
        }

        public static void DisposeConnection(IDbConnection connection)
        {
            if (_connections == null)
            {
                throw new InvalidOperationException("Not initialized");
            }
            _connections.DisposeConnection(connection);
        }

        public static void DisposeAll()
        {
            if (_connections == null)
            {
                throw new InvalidOperationException("Not initialized");
            }
            _connections.DisposeAll();
        }
    }
}
