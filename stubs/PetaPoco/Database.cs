// Stand-in for PetaPoco 6 Database and IDatabase: runs SQL over an ADO.NET connection, with the
// values as command parameters, and maps result rows onto POCO properties by column name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PetaPoco
{
    public interface IDatabase
    {
        int CommandTimeout { get; set; }

        IEnumerable<T> Query<T>(string sql, params object[] args);

        List<T> Fetch<T>(string sql, params object[] args);

        T FirstOrDefault<T>(string sql, params object[] args);

        object Insert(object poco);

        int Update(object poco);
    }

    /// <summary>
    /// Either works on a connection handed in (opened for a call only when it is closed), or opens
    /// a connection of its own for each call from a build configuration. In the SQL, @0, @1, ...
    /// stand for the arguments in order.
    /// </summary>
    public class Database : IDatabase
    {
        private static readonly Regex ParamPrefix = new Regex(@"(?<!@)@(\d+)(?!\w)", RegexOptions.Compiled);

        private readonly IDbConnection mConnection;
        private readonly IDatabaseBuildConfiguration mConfiguration;

        public Database(IDbConnection connection)
        {
            mConnection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public Database(IDatabaseBuildConfiguration configuration)
        {
            mConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <summary>
        /// Seconds; 0 keeps the provider's default.
        /// </summary>
        public int CommandTimeout { get; set; }

        public IEnumerable<T> Query<T>(string sql, params object[] args)
        {
            IDbConnection connection = OpenConnection(out bool close);
            try
            {
                // Unlike PetaPoco, which adds a SELECT column list and FROM clause from the POCO's
                // table when the SQL has none, this stub runs the SQL exactly as given.
                using (IDbCommand command = CreateCommand(connection, sql, args))
                using (IDataReader reader = command.ExecuteReader())
                {
                    var setters = PocoSetters(typeof(T), reader);
                    while (reader.Read())
                    {
                        object row = ReadRow(typeof(T), reader, setters);
                        yield return row == null ? default(T) : (T)row;
                    }
                }
            }
            finally
            {
                CloseConnection(connection, close);
            }
        }

        public List<T> Fetch<T>(string sql, params object[] args)
        {
            return Query<T>(sql, args).ToList();
        }

        public T FirstOrDefault<T>(string sql, params object[] args)
        {
            return Query<T>(sql, args).FirstOrDefault();
        }

        /// <summary>
        /// Inserts every mapped column but an identity key; that key is then read back, set on the
        /// POCO and returned. Without an identity key, the key value is returned.
        /// </summary>
        public object Insert(object poco)
        {
            TableInfo table = TableInfo.FromPoco(poco.GetType());
            var columns = MappedColumns(poco.GetType())
                .Where(c => !(table.AutoIncrement && string.Equals(c.Value.ColumnName, table.PrimaryKey, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            var args = columns.Select(c => c.Key.GetValue(poco, null)).ToArray();
            string sql = "INSERT INTO " + Escape(table.TableName) +
                " (" + string.Join(", ", columns.Select(c => Escape(c.Value.ColumnName))) + ")" +
                " VALUES (" + string.Join(", ", columns.Select((c, i) => "@" + i)) + ")";

            PropertyInfo keyProperty = KeyProperty(poco.GetType(), table);
            IDbConnection connection = OpenConnection(out bool close);
            try
            {
                using (IDbCommand command = CreateCommand(connection, sql, args))
                {
                    command.ExecuteNonQuery();
                }
                if (!table.AutoIncrement)
                {
                    return keyProperty?.GetValue(poco, null);
                }
                object id;
                // This stub reads @@IDENTITY in a second command for every provider. PetaPoco does
                // the same for SQL Server Compact, but its SQL Server provider gets the new key
                // from the insert statement itself.
                using (IDbCommand command = CreateCommand(connection, "SELECT @@IDENTITY"))
                {
                    id = command.ExecuteScalar();
                }
                if (keyProperty != null && id != null && id != DBNull.Value)
                {
                    id = ConvertValue(id, keyProperty.PropertyType);
                    keyProperty.SetValue(poco, id, null);
                }
                return id;
            }
            finally
            {
                CloseConnection(connection, close);
            }
        }

        /// <summary>
        /// Writes every mapped column but the key to the row with the POCO's key; returns the
        /// number of rows changed.
        /// </summary>
        public int Update(object poco)
        {
            TableInfo table = TableInfo.FromPoco(poco.GetType());
            PropertyInfo keyProperty = KeyProperty(poco.GetType(), table);
            if (keyProperty == null)
                throw new InvalidOperationException("No primary key property " + table.PrimaryKey + " on " + poco.GetType().Name);

            var columns = MappedColumns(poco.GetType())
                .Where(c => !string.Equals(c.Value.ColumnName, table.PrimaryKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var args = columns.Select(c => c.Key.GetValue(poco, null)).ToList();
            args.Add(keyProperty.GetValue(poco, null));
            string sql = "UPDATE " + Escape(table.TableName) +
                " SET " + string.Join(", ", columns.Select((c, i) => Escape(c.Value.ColumnName) + " = @" + i)) +
                " WHERE " + Escape(table.PrimaryKey) + " = @" + columns.Count;

            IDbConnection connection = OpenConnection(out bool close);
            try
            {
                using (IDbCommand command = CreateCommand(connection, sql, args.ToArray()))
                {
                    return command.ExecuteNonQuery();
                }
            }
            finally
            {
                CloseConnection(connection, close);
            }
        }

        #region SQL and mapping

        private IDbConnection OpenConnection(out bool close)
        {
            IDbConnection connection = mConnection;
            if (connection == null)
            {
                connection = mConfiguration.Provider.GetFactory().CreateConnection();
                connection.ConnectionString = mConfiguration.ConnectionString;
            }
            close = connection.State != ConnectionState.Open;
            if (close)
            {
                connection.Open();
            }
            return connection;
        }

        private void CloseConnection(IDbConnection connection, bool close)
        {
            if (close)
            {
                connection.Close();
            }
            if (connection != mConnection)
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// Each @N in the SQL becomes a parameter holding args[N]; an argument used twice is passed
        /// twice, under two names.
        /// </summary>
        private IDbCommand CreateCommand(IDbConnection connection, string sql, params object[] args)
        {
            IDbCommand command = connection.CreateCommand();
            if (CommandTimeout > 0)
            {
                command.CommandTimeout = CommandTimeout;
            }
            var values = new List<object>();
            // This stub only recognises numbered markers. PetaPoco also fills named markers such
            // as @name from the properties of an argument object, and expands a list argument into
            // one parameter per item. Here a list argument is passed on as a single value.
            command.CommandText = ParamPrefix.Replace(sql, m =>
            {
                int index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (index >= args.Length)
                    throw new ArgumentOutOfRangeException(nameof(args), "Parameter '@" + index + "' given, but only " + args.Length + " argument(s) in: " + sql);
                values.Add(args[index]);
                return "@" + (values.Count - 1).ToString(CultureInfo.InvariantCulture);
            });
            for (int i = 0; i < values.Count; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@" + i.ToString(CultureInfo.InvariantCulture);
                object value = values[i];
                if (value != null && value.GetType().IsEnum)
                {
                    value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
                }
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private static string Escape(string name)
        {
            return "[" + name + "]";
        }

        private static List<KeyValuePair<PropertyInfo, ColumnInfo>> MappedColumns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new KeyValuePair<PropertyInfo, ColumnInfo>(p, ColumnInfo.FromProperty(p)))
                .Where(c => c.Value != null && IsColumnType(c.Key.PropertyType))
                .ToList();
        }

        private static PropertyInfo KeyProperty(Type type, TableInfo table)
        {
            return MappedColumns(type)
                .Where(c => string.Equals(c.Value.ColumnName, table.PrimaryKey, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Key)
                .FirstOrDefault();
        }

        /// <summary>
        /// Values a column can hold; other properties (references to other rows, lists) are not
        /// columns.
        /// </summary>
        private static bool IsColumnType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // PetaPoco maps a public read-write property of any type unless it is marked as
            // ignored. This stub drops properties of other types from reads, inserts and updates
            // alike.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
                type == typeof(Guid) || type == typeof(byte[]);
        }

        /// <summary>
        /// For a POCO, the property each result column sets (null where none matches); for a single
        /// value type, null.
        /// </summary>
        private static PropertyInfo[] PocoSetters(Type type, IDataReader reader)
        {
            if (IsColumnType(type))
                return null;
            var columns = MappedColumns(type);
            var setters = new PropertyInfo[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                setters[i] = columns
                    .Where(c => string.Equals(c.Value.ColumnName, name, StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Key)
                    .FirstOrDefault();
            }
            return setters;
        }

        private static object ReadRow(Type type, IDataReader reader, PropertyInfo[] setters)
        {
            if (setters == null)
            {
                return reader.IsDBNull(0) ? null : ConvertValue(reader.GetValue(0), type);
            }
            object poco = Activator.CreateInstance(type);
            for (int i = 0; i < setters.Length; i++)
            {
                if (setters[i] != null && !reader.IsDBNull(i))
                {
                    setters[i].SetValue(poco, ConvertValue(reader.GetValue(i), setters[i].PropertyType), null);
                }
            }
            return poco;
        }

        private static object ConvertValue(object value, Type target)
        {
            target = Nullable.GetUnderlyingType(target) ?? target;
            if (target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return Enum.ToObject(target, value);
            if (target == typeof(Guid))
                return value is byte[] bytes ? new Guid(bytes) : new Guid(value.ToString());
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
