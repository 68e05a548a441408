/*
 * Declares the contracts for database connections: how a connection is addressed, a disposable
 * wrapper around an IDbConnection, and a manager that exposes connection strings, a PetaPoco
 * IDatabase, size limits and Start/Stop lifecycle calls.
 */
using PetaPoco;
using System;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Windows.Media.Converters;
using RENRIVAN.Common;


namespace RENRIVAN.ImageDatabase.Utility
{
    public enum ConnectionType
    {
        InitialCatalog = 0,
        AttachedFile = 1,
    }



    /// <summary>
    /// Disposing the wrapper is how a caller gives back a connection obtained from OpenConnection.
    /// </summary>
    public interface IWrappedDbConnection : IDisposable
    {
        System.Data.IDbConnection Connection { get; }
    }

    public interface IConnectionManager
    {

        int MaxBufferSizeKB { get; set; }
        int MaxDatabaseSizeMB { get; set; } // set in MB

        string GetConnectionString(bool escapeDataSource = false);
        /// <summary>
        /// Rebuilds the PetaPoco database DB connection object.
        /// </summary>
        /// <returns></returns>
        IDatabase GetDatabase();

        string ConnectionString { get; }

        IDatabase PDatabase { get; }

        IWrappedDbConnection OpenConnection();

        void Start();
        void Stop();
    }




}
