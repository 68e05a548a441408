// Stand-in for the PetaPoco 6 mapping attributes (TableName, PrimaryKey, ExplicitColumns, Column).
using System;

namespace PetaPoco
{
    /// <summary>
    /// Names the table a POCO maps to; without it the class name is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string tableName)
        {
            Value = tableName;
        }

        public string Value { get; private set; }
    }

    /// <summary>
    /// Names the primary key column; it is an identity column unless autoIncrement is false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(string primaryKey)
        {
            Value = primaryKey;
            AutoIncrement = true;
        }

        public string Value { get; private set; }

        public bool AutoIncrement { get; set; }
    }

    /// <summary>
    /// Only properties marked with <see cref="ColumnAttribute"/> are mapped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExplicitColumnsAttribute : Attribute
    {
    }

    /// <summary>
    /// Maps a property to a column, by the property's name unless a name is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute()
        {
        }

        public ColumnAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
