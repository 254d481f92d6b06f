/*
 * Maps a model class's mapped public properties to SQLite columns and inserts a batch of those
 * objects through one reused parameterized command. The constructor reflects over the type once
 * and builds three maps: column to DbType, parameter to DbType, and parameter to property. The SQL
 * builder, the parameter setup and the per-row value copy all share these maps. For ArcListItem
 * and ArcFile, the PID value is not read from the object but drawn from a static per-list,
 * per-table counter cache. InitIncrementPID must load that cache from ArcListChanges rows before
 * any such insert, and UpdateIncrementPID writes it back.
 */
using System.Data.SQLite;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web.Script.Serialization;

using UListIdType = System.Guid;
using UWebType = Pellara.Office365.Util.UriEx;
using ArcUrlType = Pellara.Office365.Util.UriEx;

using Pellara.Office365.SharePoint.DbModel;

using IArcWeb = Pellara.Office365.SharePoint.Model.IArcWeb;
using IArcList = Pellara.Office365.SharePoint.Model.IArcList;
using IArcListItem = Pellara.Office365.SharePoint.Model.IArcListItem;
using IArcVersionListItem = Pellara.Office365.SharePoint.Model.IArcVersionListItem;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.Db.DbModel.ADO
{
    public class TableInformationForSqlite
    {
        public readonly Type TableDbModel;
        public readonly string TableName;

        /// <summary>
        /// Column name to DbType, one entry per property that has no NotMapped attribute. Filled
        /// once by InitFieldName2DbType.
        /// </summary>
        private Dictionary<string, DbType> _fieldName2DbType;

        private Dictionary<string, DbType> _fieldSqliteParameterName2DbType;

        private Dictionary<string, PropertyInfo> _parameter2PropertyInfo;

        static readonly string ParamterPrefix = "@";

        /// <summary>
        /// Only these exact CLR types can be columns. Nullable forms such as int? are different
        /// Type objects, so they are not found here and make GetDbType throw.
        /// </summary>
        static readonly Dictionary<Type, DbType> _type2DbType = new Dictionary<Type, DbType>()
        {
            { typeof(int), DbType.Int32 },
            { typeof(short), DbType.Int16 },
            { typeof(long), DbType.Int64 },
            { typeof(string), DbType.String },
            { typeof(Guid), DbType.Guid },
            { typeof(bool), DbType.Boolean},
            { typeof(byte), DbType.Byte},
            { typeof(decimal), DbType.Decimal},
            { typeof(double), DbType.Double},
            { typeof(DateTime), DbType.DateTime},
            { typeof(UInt16), DbType.UInt16},
            { typeof(UInt32), DbType.UInt32},
            { typeof(UInt64), DbType.UInt64},
        };

        static readonly Dictionary<string, string> _table2Pid = new Dictionary<string, string>()
        { 
            {"ArcListItem", "PID"},
            {"ArcFile", "PID"},
        };
        public TableInformationForSqlite(string tableName, Type tableDbModel)
        {
            TableDbModel = tableDbModel;
            TableName = tableName;

            InitFieldName2DbType();
        }

        public IEnumerable<string> GetFieldNames()
        {
            return _fieldName2DbType.Keys;
        }

        public IEnumerable<string> GetFieldParameters()
        {
            return _fieldSqliteParameterName2DbType.Keys;
        }

        public DbType GetFieldParameterType(string parameterName)
        {
            return _fieldSqliteParameterName2DbType[parameterName];
        }

        public string GetInsertSql()
        {
            return string.Format("Insert into '{0}' ('{1}') values ({2})", TableName, string.Join("','", this.GetFieldNames()), string.Join(",", this.GetFieldParameters()));
        }

        /// <summary>
        /// Adds every parameter once with its type and no value. SetInsertParameterValue then fills
        /// the values for each row, so the command can be reused.
        /// </summary>
        public void AddInsertParameters(SQLiteCommand command)
        {
            foreach (var p in _fieldSqliteParameterName2DbType)
            {
                command.Parameters.Add(p.Key, p.Value);
            }
        }

        public void SetInsertParameterValue(SQLiteCommand command, string tableName, UListIdType listId, object data)
        {
            string parameterName = string.Empty;
            if (_table2Pid.TryGetValue(tableName, out parameterName))
            {
                parameterName = string.Format("{0}{1}", ParamterPrefix, parameterName);
            }
            foreach (SQLiteParameter p in command.Parameters)
            {
                if (!string.IsNullOrEmpty(parameterName) && p.ParameterName == parameterName)
                {
                    p.Value = GetTableIncrementPID(listId, tableName);
                    _parameter2PropertyInfo[p.ParameterName].SetValue(data, Convert.ToInt64(p.Value));
                }
                else
                    p.Value = _parameter2PropertyInfo[p.ParameterName].GetValue(data);
            }
        }

        /// <summary>
        /// The parameter map is built from the column map in the same loop order, so both hold the
        /// same set of names.
        /// </summary>
        private void InitFieldName2DbType()
        {
            var datas = GetTableFieldProperties(TableDbModel);

            var fieldName2DbType = new Dictionary<string, DbType>(datas.Count);
            foreach (var fieldNameAndType in datas)
            {
                fieldName2DbType.Add(fieldNameAndType.Key, GetDbType(fieldNameAndType.Value));
            }

            _fieldName2DbType = fieldName2DbType;

            _fieldSqliteParameterName2DbType = new Dictionary<string, DbType>(_fieldName2DbType.Count);
            foreach (var kv in _fieldName2DbType)
            {
                _fieldSqliteParameterName2DbType.Add(string.Format("{0}{1}", ParamterPrefix, kv.Key), kv.Value);
            }
        }

        /// <summary>
        /// Besides returning name-to-type pairs, this replaces _parameter2PropertyInfo, which
        /// SetInsertParameterValue depends on.
        /// </summary>
        public Dictionary<string, Type> GetTableFieldProperties(Type type)
        {
            var properties = type.GetProperties();

            var datas = new Dictionary<string, Type>(properties.Count());

            _parameter2PropertyInfo = new Dictionary<string, PropertyInfo>(properties.Count());

            foreach (var p in properties)
            {
                var customs = p.GetCustomAttributes(typeof(NotMappedAttribute), false);
                if (customs.Length == 0)
                {
                    // no NotMapped attribute,
                    // which means this is a field we need
                    datas.Add(p.Name, p.PropertyType);

                    _parameter2PropertyInfo.Add(string.Format("{0}{1}", ParamterPrefix, p.Name), p);
                }
            }

            return datas;
        }

        /// <summary>
        /// Throws NotSupportedException for any type missing from _type2DbType. The constructor
        /// therefore fails for a model with an unmapped property type.
        /// </summary>
        public DbType GetDbType(Type valueType)
        {
            DbType dbType;
            if (!_type2DbType.TryGetValue(valueType, out dbType))
            {
                throw new NotSupportedException(string.Format("Can't find type [{0}] dbType.", valueType.FullName));
            }

            return dbType;
        }

        /// <summary>
        /// An empty sequence returns 0 before any reflection or command is created. Otherwise one
        /// command and one parameter set serve all rows, and the return value is the sum of
        /// ExecuteNonQuery results. The sequence is enumerated once by Count() and again by the
        /// loop.
        /// </summary>
        public static int BatchInsert<T>(SQLiteConnection connection, string tableName, UListIdType listId, IEnumerable<T> insertDatas)
        {
            if (insertDatas.Count() == 0)
            {
                return 0;
            }

            TableInformationForSqlite ti = new TableInformationForSqlite(tableName, typeof(T));

            int affected = 0;
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = ti.GetInsertSql();

                ti.AddInsertParameters(command);

                foreach (var entity in insertDatas)
                {
                    ti.SetInsertParameterValue(command, tableName, listId, entity);

                    affected += command.ExecuteNonQuery();
                }
            }
            return affected;
        }

        /// <summary>
        /// Serialized as JSON objects with TableName and Id into ArcListChangeToken.StringValue.
        /// The parameterless constructor lets JavaScriptSerializer create instances when reading
        /// them back.
        /// </summary>
        private class TableIncrementPid
        {
            public TableIncrementPid() { }

            public TableIncrementPid(string tableName)
            {
                this.TableName = tableName;
                this.Id = 1;
            }
            public string TableName { get; set; }
            public long Id { get; set; }

            /// <summary>
            /// Increments before returning, so a counter created with Id 1 first returns 2, and a
            /// counter loaded with Id 40 next returns 41.
            /// </summary>
            public long GetNextId()
            {
                this.Id++;

                return this.Id;
            }
        }

        /// <summary>
        /// ListId to (table name to counter). It stays null until InitIncrementPID runs, and it is
        /// shared by all instances and threads.
        /// </summary>
        private static Dictionary<UListIdType, Dictionary<string, TableIncrementPid>> _DbTableIncrmentPid = null;

        private static LockObject _lock = new LockObject();
        /// <summary>
        /// Double-checked locking makes the load happen once per process; later calls do nothing,
        /// even with another context. Each ArcListChanges row gives one list's counters keyed by
        /// TableName. Two rows with the same ListId make cache.Add throw. The field is assigned
        /// only after the whole cache is built.
        /// </summary>
        public static void InitIncrementPID(ArcSharePointDbContextBase context)
        {
            if (_DbTableIncrmentPid == null)
            {
                lock (_lock)
                {
                    if (_DbTableIncrmentPid == null)
                    {
                        Dictionary<UListIdType, Dictionary<string, TableIncrementPid>> cache = new Dictionary<UListIdType, Dictionary<string, TableIncrementPid>>();
                        var listChangeTokens = from m in context.ListContext.ArcListChanges select m;
                        JavaScriptSerializer objJsSeria = new JavaScriptSerializer();
                        foreach (var tokenInDb in listChangeTokens)
                        {
                            var tableIds = objJsSeria.Deserialize<List<TableIncrementPid>>(tokenInDb.StringValue);
                            var table2Pid = CollectionUtil.Dic_ConvertToDictionary<string, TableIncrementPid>(tableIds, m => m.TableName);
                            cache.Add(tokenInDb.ListId, table2Pid);
                        }
                        _DbTableIncrmentPid = cache;
                    }
                }
            }
        }

        /// <summary>
        /// Rows that already exist get their StringValue replaced with the current counters. Lists
        /// that have counters but no row get a new ArcListChangeToken. The indexer on the cache
        /// throws if a stored row's ListId was never cached. All changes are committed with
        /// SaveChanges.
        /// </summary>
        public static void UpdateIncrementPID(ArcSharePointDbContextBase context)
        {
            var listChangeTokens = from m in context.ListContext.ArcListChanges select m;
            List<ArcListChangeToken> needDel = new List<ArcListChangeToken>();
            HashSet<UListIdType> storedListIds = new HashSet<UListIdType>();
            JavaScriptSerializer objJsSeria = new JavaScriptSerializer();
            foreach (var tokenInDb in listChangeTokens)
            {
                var tablePids = _DbTableIncrmentPid[tokenInDb.ListId];
                var tables = tablePids.Values.ToList();
                storedListIds.Add(tokenInDb.ListId);
                tokenInDb.StringValue = objJsSeria.Serialize(tables);
            }

            foreach (var listTablePids in _DbTableIncrmentPid)
            {
                if (storedListIds.Contains(listTablePids.Key))
                    continue;
                var tables = listTablePids.Value;
                var tableList = tables.Values.ToList();
                ArcListChangeToken token = new ArcListChangeToken()
                {
                    ListId = listTablePids.Key,
                    StringValue = objJsSeria.Serialize(tableList)
                };
                context.ListContext.ArcListChanges.Add(token);
            }
            context.ListContext.SaveChanges();
        }

        /// <summary>
        /// Locks on the cache dictionary itself, so InitIncrementPID must have set it first.
        /// Missing list or table entries are created on demand, which makes the first id for a new
        /// table 2.
        /// </summary>
        public static long GetTableIncrementPID(UListIdType listId, string tableName)
        {
            lock (_DbTableIncrmentPid)
            {
                Dictionary<string, TableIncrementPid> tablePids = null;
                if (!_DbTableIncrmentPid.TryGetValue(listId, out tablePids))
                {
                    tablePids = new Dictionary<string, TableIncrementPid>();
                    _DbTableIncrmentPid.Add(listId, tablePids);
                }
                TableIncrementPid table = null;
                if (!tablePids.TryGetValue(tableName, out table))
                {
                    table = new TableIncrementPid(tableName);
                    tablePids.Add(tableName, table);
                }
                return table.GetNextId();
            }
        }
    }
}
