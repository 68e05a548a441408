// Stand-in for PetaPoco 6 TableInfo, ColumnInfo and SQLParts: the table and column details of a POCO.
using System;
using System.Linq;
using System.Reflection;

namespace PetaPoco
{
    /// <summary>
    /// The table a POCO type maps to, read from its attributes.
    /// </summary>
    public class TableInfo
    {
        public string TableName { get; set; }

        public string PrimaryKey { get; set; }

        public bool AutoIncrement { get; set; }

        public static TableInfo FromPoco(Type pocoType)
        {
            var tableName = pocoType.GetCustomAttribute<TableNameAttribute>(true);
            var primaryKey = pocoType.GetCustomAttribute<PrimaryKeyAttribute>(true);
            return new TableInfo
            {
                TableName = tableName != null ? tableName.Value : pocoType.Name,
                PrimaryKey = primaryKey != null ? primaryKey.Value : "ID",
                AutoIncrement = primaryKey == null || primaryKey.AutoIncrement
            };
        }
    }

    /// <summary>
    /// The column a POCO property maps to; null when the property is not mapped.
    /// </summary>
    public class ColumnInfo
    {
        public string ColumnName { get; set; }

        public static ColumnInfo FromProperty(PropertyInfo pocoProperty)
        {
            if (!pocoProperty.CanRead || !pocoProperty.CanWrite || pocoProperty.GetIndexParameters().Length > 0)
                return null;
            var column = pocoProperty.GetCustomAttribute<ColumnAttribute>(true);
            bool explicitColumns = pocoProperty.DeclaringType.GetCustomAttributes(typeof(ExplicitColumnsAttribute), true).Any();
            if (explicitColumns && column == null)
                return null;
            return new ColumnInfo { ColumnName = column != null && column.Name != null ? column.Name : pocoProperty.Name };
        }
    }

    /// <summary>
    /// A select statement split into the parts a paging query is built from; nothing here splits one.
    /// </summary>
    public struct SQLParts
    {
    }
}
