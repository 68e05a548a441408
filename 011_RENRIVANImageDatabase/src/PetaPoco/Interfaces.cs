using System;
using System.ComponentModel;
using System.Data.Common;
using System.Reflection;

namespace PetaPoco
{
    /// <summary>
    /// Maps POCO types and properties to tables and columns, and supplies value converters in both
    /// directions.
    /// </summary>
    public interface IMapper
    {
        /// <summary>
        /// Return's a TableInfo instance containing details about the table 
        /// associated with a POCO type.
        ///
        /// Should return null if the POCO type is unknown.
        /// </summary>
        TableInfo GetTableInfo(Type pocoType);

        /// <summary>
        /// Return's a TableInfo instance containing details about a Column 
        /// associated with a PropertyInfo
        ///
        /// Should return null if the PropertyInfo is unknown.
        /// </summary>
        ColumnInfo GetColumnInfo(PropertyInfo pocoProperty);

        /// <summary>
        /// Give the source type of a type converter (the field from the database) and the 
        /// target type of the ToDbConverter (the type that we want mapped on the Poco), this
        /// mapper gets asked to return a Func that converts the source into the target.
        ///
        /// Should return null of there's no convertable mapping or if the source and target types are the same.
        /// </summary>
        /// <param name="targetProperty">The target property that the result of the converter will be set into.</param>
        /// <param name="sourceType">The source db type</param>
        /// <returns>A Func that can perform the specified conversion at run time.</returns>
        Func<object, object> GetFromDbConverter(PropertyInfo targetProperty, Type sourceType);

        /// <summary>
        /// Return's the converter function to invoke prior to passing a value to the ADO.NET command.
        ///
        /// The Func<object, object> value accepts a propety value from the poco and should return any type
        /// that the database natively recognizes.
        /// </summary>
        /// <param name="sourceProperty">The source property on the poco.</param>
        /// <returns>A function that can convert tbe value on the sourceProperty into a value acceptable by the database.</returns>
        Func<object, object> GetToDbConverter(PropertyInfo sourceProperty);
    }


    /// <summary>
    /// PetaPoco implements paging queries differently
    /// depending on the target database.
    /// 
    /// This interface abstracts that out so that adding
    /// support for new database should only require 
    /// implementation of this interface.
    /// </summary>
    public interface IPagingHelper
    {
        /// <summary>
        /// Splits a sql select statement into the select / order by / everything else component
        /// parts that are necessary to implement the query as a paging query.
        /// </summary>
        /// <param name="sql">The sql statement to split</param>
        /// <param name="parts">The output sql components</param>
        /// <returns>False if parsing failed.</returns>
        bool SplitSQL(string sql, out SQLParts parts);
    }

    /// <summary>
    /// This is here only to allow the Intellisense filter in LINQPad to suppress the Equals, GetHashCode, GetType and 
    /// ToString methods on the enhanced Intellisense drop-down for a class derived from Record<T>
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IHideObjectMethods
    {
        /// <summary>
        /// This is here only to allow the Intellisense filter in LINQPad to suppress the Equals, GetHashCode, GetType and 
        /// ToString methods on the enhanced Intellisense drop-down for a class derived from Record<T>
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        Type GetType();
    }
}
