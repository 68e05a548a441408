// Stand-in for PetaPoco 6 DatabaseConfiguration, IDatabaseBuildConfiguration, DatabaseProvider,
// SqlServerDatabaseProvider and SqlServerCEDatabaseProviders: a connection string and the ADO.NET provider
// that opens it.
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace PetaPoco
{
    /// <summary>
    /// The settings a <see cref="Database"/> is built from.
    /// </summary>
    public interface IDatabaseBuildConfiguration
    {
        string ConnectionString { get; }

        DatabaseProvider Provider { get; }

        IDatabaseBuildConfiguration UsingConnectionString(string connectionString);

        IDatabaseBuildConfiguration UsingProvider<T>() where T : DatabaseProvider, new();
    }

    public class DatabaseConfiguration : IDatabaseBuildConfiguration
    {
        private DatabaseConfiguration()
        {
        }

        public string ConnectionString { get; private set; }

        public DatabaseProvider Provider { get; private set; }

        public static IDatabaseBuildConfiguration Build()
        {
            return new DatabaseConfiguration();
        }

        public IDatabaseBuildConfiguration UsingConnectionString(string connectionString)
        {
            ConnectionString = connectionString;
            return this;
        }

        public IDatabaseBuildConfiguration UsingProvider<T>() where T : DatabaseProvider, new()
        {
            Provider = new T();
            return this;
        }
    }

    /// <summary>
    /// Hands out the ADO.NET factory of one kind of database.
    /// </summary>
    public abstract class DatabaseProvider
    {
        public abstract DbProviderFactory GetFactory();
    }

    public class SqlServerDatabaseProvider : DatabaseProvider
    {
        public override DbProviderFactory GetFactory()
        {
            return SqlClientFactory.Instance;
        }
    }

    /// <summary>
    /// SQL Server Compact: its factory is taken from the System.Data.SqlServerCe assembly at run time.
    /// </summary>
    public class SqlServerCEDatabaseProviders : DatabaseProvider
    {
        public override DbProviderFactory GetFactory()
        {
            Type factory = Type.GetType("System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe", true);
            return (DbProviderFactory)factory.GetField("Instance").GetValue(null);
        }
    }
}
