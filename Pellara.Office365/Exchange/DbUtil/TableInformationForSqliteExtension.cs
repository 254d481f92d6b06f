using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;

namespace Pellara.Office365.Exchange.DbUtil
{
    /// <summary>
    /// Extension forms of <see cref="TableInformationForSqlite"/> on an EF database and on a sqlite connection.
    /// </summary>
    public static class TableInformationForSqliteExtension
    {
        public static IEnumerable<T> Query<T>(this Database database, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue = null, IEnumerable<string> excludeFields = null, IEnumerable<string> SelectFields = null, string wheresql = null)
        {
            return TableInformationForSqlite.Query<T>((SQLiteConnection)database.Connection, tableName, dbName, whereFieldKeyValue, excludeFields, SelectFields, wheresql);
        }

        public static int BatchInsert<T>(this Database database, string tableName, string dbName, IEnumerable<T> insertDatas, bool isAutoGetUniqueId = true)
        {
            return TableInformationForSqlite.BatchInsert<T>((SQLiteConnection)database.Connection, tableName, dbName, insertDatas, isAutoGetUniqueId);
        }

        public static int BatchUpdate<T>(this Database database, string tableName, string dbName, IEnumerable<T> updateDatas, IEnumerable<string> updateFields = null)
        {
            return TableInformationForSqlite.BatchUpdate<T>((SQLiteConnection)database.Connection, tableName, dbName, updateDatas, updateFields);
        }

        public static int BatchDelete<T>(this Database database, string tableName, string dbName, IEnumerable<T> deleteDatas)
        {
            return TableInformationForSqlite.BatchDelete<T>((SQLiteConnection)database.Connection, tableName, dbName, deleteDatas);
        }

        public static int Delete(this Database database, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, Type tableModelType)
        {
            return TableInformationForSqlite.Delete(database, tableName, dbName, whereFieldKeyValue, tableModelType);
        }

        public static int DeleteAll(this Database database, string tableName, string dbName, Type tableModelType)
        {
            return TableInformationForSqlite.DeleteAll(database, tableName, dbName, tableModelType);
        }

        public static int QueryCount(this Database database, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, Type tableModelType)
        {
            return TableInformationForSqlite.QueryCount(database, tableName, dbName, whereFieldKeyValue, tableModelType);
        }

        public static int BatchInsert<T>(this SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> insertDatas, bool isAutoGetUniqueId = true)
        {
            return TableInformationForSqlite.BatchInsert<T>(connection, tableName, dbName, insertDatas, isAutoGetUniqueId);
        }

        public static int BatchUpdate<T>(this SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> updateDatas, IEnumerable<string> updateFields = null)
        {
            return TableInformationForSqlite.BatchUpdate<T>(connection, tableName, dbName, updateDatas, updateFields);
        }

        public static int BatchDelete<T>(this SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> deleteDatas)
        {
            return TableInformationForSqlite.BatchDelete<T>(connection, tableName, dbName, deleteDatas);
        }
    }
}
