/*
 * Maps entity classes to SQLite tables by reflection and runs parameterized insert, update,
 * delete, count and select statements against them. It also keeps a per-database, per-table
 * counter that hands out incremental ids. Each public static entry point creates a short-lived
 * helper object. That helper opens the connection if it is closed and closes only a connection it
 * opened itself. It then fetches the cached TableInformationForSqlite for the table name through
 * NewInstance, builds the SQL text and typed parameters once, and binds values and executes once
 * per item. The id counters are loaded by InitIncrementPID, consumed by GetTableIncrementPID
 * during inserts, and written back and dropped by UpdateIncrementPID.
 */
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace Pellara.Office365.Exchange.DbUtil
{
    /// <summary>
    /// Holds column metadata derived from one entity type under one table name. Instances come only
    /// from NewInstance and are shared for the life of the process, so the first model type
    /// registered for a table name decides its columns for every later call.
    /// </summary>
    public class TableInformationForSqlite
    {
        private static readonly string ParamterPrefix = "@";
        /// <summary>
        /// Table name to the model type registered with it, written together with _name2Helper
        /// while that dictionary is locked.
        /// </summary>
        private static Dictionary<string, Type> _name2Model = new Dictionary<string, Type>();
        /// <summary>
        /// Cache of metadata per table name; entries are added but never removed.
        /// </summary>
        private static Dictionary<string, TableInformationForSqlite> _name2Helper = new Dictionary<string, TableInformationForSqlite>();

        /// <summary>
        /// Entity type whose public properties, minus those marked NotMapped, define the table's
        /// columns.
        /// </summary>
        public readonly Type TableDbModel;
        /// <summary>
        /// Name used in generated SQL, wrapped in backticks as a quoted identifier.
        /// </summary>
        public readonly string TableName;

        /// <summary>
        /// Column name (the property name) to DbType, one entry per mapped property. Its keys
        /// supply the INSERT column list and the candidates for UPDATE SET clauses.
        /// </summary>
        private Dictionary<string, DbType> _fieldName2DbType;
        private Dictionary<string, DbType> _fieldSqliteParameterName2DbType;
        /// <summary>
        /// Names of properties marked [Key]. They become the WHERE conditions of batch update and
        /// delete, and are left out of the update SET list.
        /// </summary>
        private HashSet<string> _pkFieldName;
        /// <summary>
        /// The key names with the "@" prefix, so parameter names from a command can be tested
        /// against them directly.
        /// </summary>
        private HashSet<string> _pkFieldParameterName;

        /// <summary>
        /// key is sqlite parameter name
        /// </summary>
        private Dictionary<string, PropertyInfo> _parameter2PropertyInfo;

        /// <summary>
        /// key is db field name
        /// </summary>
        private Dictionary<string, PropertyInfo> _field2PropertyInfo;

        /// <summary>
        /// Builds every metadata map in one reflection pass, so reflection runs once per cached
        /// table name.
        /// </summary>
        private TableInformationForSqlite(string tableName, Type tableDbModel)
        {
            this.TableDbModel = tableDbModel;
            this.TableName = tableName;

            // Must run here, because every other instance member reads the maps it fills.
            InitFieldName2DbType();
        }

        /// <summary>
        /// Returns the cached metadata for tableName and creates it from tableDbModel on first use.
        /// The lock makes the check and the add one step, so two threads can't both try to add the
        /// same key, which Dictionary.Add would reject. Once a table name is cached, a different
        /// tableDbModel passed later is ignored. If the constructor throws, for example on an
        /// unsupported property type, nothing is added and the next call tries again.
        /// </summary>
        private static TableInformationForSqlite NewInstance(string tableName, Type tableDbModel)
        {
            lock (_name2Helper)
            {
                TableInformationForSqlite helper = null;
                if (!_name2Helper.TryGetValue(tableName, out helper))
                {
                    helper = new TableInformationForSqlite(tableName, tableDbModel);
                    _name2Helper.Add(tableName, helper);
                    // Can't collide, because both dictionaries only ever gain keys together inside
                    // this lock.
                    _name2Model.Add(tableName, tableDbModel);
                }
                return helper;
            }
        }

        /// <summary>
        /// Unprefixed column names; BatchInsertHelper joins these into the INSERT column list.
        /// </summary>
        public IEnumerable<string> GetFieldNames()
        {
            return _fieldName2DbType.Keys;
        }

        /// <summary>
        /// Prefixed parameter names; BatchInsertHelper joins these into the VALUES list of the
        /// INSERT.
        /// </summary>
        public IEnumerable<string> GetFieldParameters()
        {
            return _fieldSqliteParameterName2DbType.Keys;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that is not a mapped column's parameter,
        /// including a column name passed without the "@" prefix.
        /// </summary>
        public DbType GetFieldParameterType(string parameterName)
        {
            return _fieldSqliteParameterName2DbType[parameterName];
        }

        /// <summary>
        /// Converts the property-type map into DbTypes and then derives the prefixed copy. A
        /// property whose type is missing from _type2DbType makes GetDbType throw
        /// NotSupportedException, which aborts construction of the whole helper.
        /// </summary>
        private void InitFieldName2DbType()
        {
            Dictionary<string, Type> fieldName2PropertyType = GetTableFieldProperties(TableDbModel);
            Dictionary<string, DbType> fieldName2DbType = new Dictionary<string, DbType>(fieldName2PropertyType.Count);
            foreach (var fieldName2Type in fieldName2PropertyType)
            {
                fieldName2DbType.Add(fieldName2Type.Key, GetDbType(fieldName2Type.Value));
            }
            _fieldName2DbType = fieldName2DbType;
            _fieldSqliteParameterName2DbType = new Dictionary<string, DbType>(_fieldName2DbType.Count);
            foreach (var fieldName2DbType2 in _fieldName2DbType)
            {
                _fieldSqliteParameterName2DbType.Add(string.Format("{0}{1}", ParamterPrefix, fieldName2DbType2.Key), fieldName2DbType2.Value);
            }
        }

        /// <summary>
        /// Reads the type's public properties and skips any marked [NotMapped]. For each remaining
        /// property it records the column type and both lookups from name to PropertyInfo, and
        /// notes whether it is marked [Key]. It also creates the PropertyInfo maps and key sets, so
        /// it must run before anything reads them. The attribute checks pass inherit as false.
        /// </summary>
        private Dictionary<string, Type> GetTableFieldProperties(Type type)
        {
            PropertyInfo[] properties = type.GetProperties();

            var notMappedType = typeof(NotMappedAttribute);
            var keyAttribute = typeof(KeyAttribute);

            Dictionary<string, Type> fieldName2PropertyType = new Dictionary<string, Type>(properties.Count());

            _parameter2PropertyInfo = new Dictionary<string, PropertyInfo>(properties.Count());
            _field2PropertyInfo = new Dictionary<string, PropertyInfo>(properties.Count());
            _pkFieldName = new HashSet<string>();
            _pkFieldParameterName = new HashSet<string>();

            foreach (var property in properties)
            {
                // A NotMapped property gets no column, no parameter and no property lookup, so
                // queries and writes never touch it.
                if (property.GetCustomAttributes(notMappedType, false).Length != 0)
                {
                    continue;
                }

                // A key property is still added as an ordinary column below. It therefore appears
                // in inserts and selects as well as in WHERE clauses.
                if (property.GetCustomAttributes(keyAttribute, false).Length != 0)
                {
                    _pkFieldName.Add(property.Name);
                    _pkFieldParameterName.Add(string.Format("{0}{1}", ParamterPrefix, property.Name));
                }

                // The column name is the property name exactly; no column-name attribute is read,
                // so the table's columns must be spelled like the properties.
                fieldName2PropertyType.Add(property.Name, property.PropertyType);
                _parameter2PropertyInfo.Add(string.Format("{0}{1}", ParamterPrefix, property.Name), property);
                _field2PropertyInfo.Add(property.Name, property);
            }

            return fieldName2PropertyType;
        }

        /// <summary>
        /// Supported CLR types and their DbTypes. The lookup is by exact type: int?, long?, an enum
        /// or any type not listed here is rejected by GetDbType, even if it is close to a listed
        /// type.
        /// </summary>
        private static readonly Dictionary<Type, DbType> _type2DbType = new Dictionary<Type, DbType>()
        {
            {typeof(int) , DbType.Int32},
            {typeof(short) , DbType.Int16},
            {typeof(long) , DbType.Int64},

            {typeof(string), DbType.String},
            {typeof(Guid), DbType.Guid},
            {typeof(bool) , DbType.Boolean},
            {typeof(byte) , DbType.Byte},
            {typeof(decimal) , DbType.Decimal},
            {typeof(double) , DbType.Double},
            {typeof(DateTime) , DbType.DateTime},
            {typeof(ushort) , DbType.UInt16},
            {typeof(uint) , DbType.UInt32},
            {typeof(ulong) , DbType.UInt64},
            {typeof(bool?) , DbType.Boolean},
            {typeof(DateTime?) , DbType.DateTime},

            {typeof(byte?) , DbType.Byte},
        };

        /// <summary>
        /// Exact-type lookup. For an unknown type it throws NotSupportedException that names the
        /// type's full name; a property of type int?, for example, fails here.
        /// </summary>
        public DbType GetDbType(Type valueType)
        {
            DbType type;
            if (!_type2DbType.TryGetValue(valueType, out type))
            {
                throw new NotSupportedException(string.Format("Can't find type [{0}] dbType.", valueType.FullName));
            }
            return type;
        }

        /// <summary>
        /// Shared run loop for insert, update and delete over a sequence of entities. A subclass
        /// supplies the SQL text, the parameter set and the per-item value binding. One command is
        /// prepared, executed once per item, and the affected-row counts are summed. _tableHelper
        /// is assigned inside Batch, so subclass overrides only work while Batch is running.
        /// </summary>
        private abstract class BatchBase
        {
            protected TableInformationForSqlite _tableHelper;

            /// <summary>
            /// isAutoGetUniqueId is passed through to SetParameterValues; of the three subclasses,
            /// only the insert helper reads it.
            /// </summary>
            public int Batch<T>(SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> insertDatas, bool isAutoGetUniqueId = true)
            {
                // An empty sequence returns 0 before the connection is touched, so no helper is
                // created for the table.
                if (insertDatas.Count() == 0)
                {
                    return 0;
                }
                // Records who owns the connection: only a connection opened here is closed in
                // finally, and one that was already open stays open for the caller.
                bool isOuterConnection = true;
                try
                {
                    if (connection.State == ConnectionState.Closed)
                    {
                        isOuterConnection = false;
                        connection.Open();
                    }
                    // The runtime type of the first item, not T, selects the model. If this is the
                    // first use of tableName, that type fixes the cached columns for good.
                    Type type = insertDatas.ElementAt(0).GetType();

                    // Must come before GetSql and AddParameters, which both read _tableHelper.
                    _tableHelper = NewInstance(tableName, type);

                    int count = 0;
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        // SQL text and the parameter list are built once; only the parameter
                        // values change inside the loop.
                        command.CommandText = GetSql();
                        // Only the statement text is logged, never the parameter values.
                        if (CloudConfig.Instance.OutputSql)
                        {
                            LogFactory.LogInstance.WriteInfo(command.CommandText);
                        }
                        AddParameters(command);
                        foreach (var insertData in insertDatas)
                        {
                            SetParameterValues(command, tableName, dbName, insertData, isAutoGetUniqueId);
                            // ExecuteNonQuery returns rows affected; an update or delete whose key
                            // matches nothing adds 0. No transaction is opened here, so an
                            // exception partway through leaves the earlier items already executed.
                            count += command.ExecuteNonQuery();
                        }
                    }
                    return count;
                }
                finally
                {
                    if (isOuterConnection == false)
                    {
                        connection.Close();
                    }
                }
            }

            /// <summary>
            /// Called once per batch, after _tableHelper is set.
            /// </summary>
            protected abstract string GetSql();

            /// <summary>
            /// Called once per command, before the item loop.
            /// </summary>
            protected abstract void AddParameters(SQLiteCommand command);

            /// <summary>
            /// Called for each item just before execution. It must fill every parameter the SQL
            /// uses from that item.
            /// </summary>
            protected abstract void SetParameterValues(SQLiteCommand command, string tableName, string dbName, object data, bool isAutoGetUniqueId = true);
        }

        /// <summary>
        /// Inserts one row per item and writes every mapped column, key columns included.
        /// </summary>
        private class BatchInsertHelper : BatchBase
        {
            /// <summary>
            /// One typed parameter per mapped column, matching the VALUES list built by GetSql.
            /// </summary>
            protected override void AddParameters(SQLiteCommand command)
            {
                foreach (var fieldParameter in _tableHelper._fieldSqliteParameterName2DbType)
                {
                    command.Parameters.Add(fieldParameter.Key, fieldParameter.Value);
                }
            }

            protected override string GetSql()
            {
                return string.Format("Insert into `{0}` (`{1}`) values ({2})", _tableHelper.TableName, string.Join("`,`", _tableHelper.GetFieldNames()), string.Join(",", _tableHelper.GetFieldParameters()));
            }

            /// <summary>
            /// If the table is listed in _table2Pid and auto ids are on, it takes the next counter
            /// value for the id column and writes it back into the entity. Every other parameter is
            /// read from the entity's matching property.
            /// </summary>
            protected override void SetParameterValues(SQLiteCommand command, string tableName, string dbName, object data, bool isAutoGetUniqueId = true)
            {
                string pid = string.Empty;

                // TryGetValue leaves pid null when the table has no incremental id column. The
                // IsNullOrEmpty test below treats that the same as empty, so every value then
                // comes from the entity.
                if (_table2Pid.TryGetValue(tableName, out pid))
                {
                    pid = string.Format("{0}{1}", ParamterPrefix, pid);
                }

                foreach (DbParameter parameter in command.Parameters)
                {
                    if (!string.IsNullOrEmpty(pid))
                    {
                        if (parameter.ParameterName == pid && isAutoGetUniqueId)
                        {
                            // Draws one id per row from the shared counter under its lock. It
                            // expects InitIncrementPID to have loaded the counter map first.
                            long id = TableInformationForSqlite.GetTableIncrementPID(dbName, tableName);
                            parameter.Value = id;

                            // The entity must implement ISetIncrementUniqueId so the caller's
                            // object carries the id written to the row. Otherwise an
                            // Office365Exception is thrown before this row executes, and the
                            // counter has already advanced.
                            if (data is ISetIncrementUniqueId)
                            {
                                (data as ISetIncrementUniqueId).SetIncrementUniqueId(id);
                            }
                            else
                            {
                                throw Office365Exception.CatchOffice365Exception(new ArgumentException("data"), string.Format("data type [{0}] must inherit from ISetIncrementUniqueId", data.GetType().FullName), RetryStatus.DontKnow);
                            }

                            // Skips the property read below, so the entity's own value for the id
                            // property is ignored.
                            continue;
                        }
                    }
                    // Looks up the property by the full "@"-prefixed parameter name and reads its
                    // current value from this item.
                    parameter.Value = _tableHelper._parameter2PropertyInfo[parameter.ParameterName].GetValue(data);
                }
            }
        }

        /// <summary>
        /// Updates one row per item, matched on all key columns. When update fields are given, the
        /// SET list is narrowed to those columns.
        /// </summary>
        private class BatchUpdateHelper : BatchBase
        {
            /// <summary>
            /// Null means every non-key column is updated. Otherwise it holds unprefixed column
            /// names.
            /// </summary>
            private HashSet<string> updateFields;

            /// <summary>
            /// Adds a parameter for every column, including ones left out of SET.
            /// SetParameterValues fills only the parameters the statement uses.
            /// </summary>
            protected override void AddParameters(SQLiteCommand command)
            {
                foreach (var fieldParameter in _tableHelper._fieldSqliteParameterName2DbType)
                {
                    command.Parameters.Add(fieldParameter.Key, fieldParameter.Value);
                }
            }

            /// <summary>
            /// Must be called before Batch, since GetSql reads updateFields. Names that match no
            /// column are dropped by the filter in GetSql.
            /// </summary>
            public void SetUpdateFields(IEnumerable<string> fields)
            {
                updateFields = CollectionUtil.Hash_ConvertToHash(fields);
            }

            protected override string GetSql()
            {
                IEnumerable<string> fieldUpdateParameters;

                if (updateFields == null)
                {
                    // With columns Id (key), Name and Size this yields: Update `Foo` set `Name` =
                    // @Name,`Size` = @Size where `Id` = @Id.
                    fieldUpdateParameters = _tableHelper._fieldName2DbType.Keys.Where(m => _tableHelper._pkFieldName.Contains(m) == false).Select(m => string.Format("`{0}` = {1}{0}", m, ParamterPrefix));
                }
                else
                {
                    // Key columns are excluded even when named in updateFields, so this path never
                    // rewrites keys.
                    fieldUpdateParameters = _tableHelper._fieldName2DbType.Keys.Where(m => _tableHelper._pkFieldName.Contains(m) == false && updateFields.Contains(m)).Select(m => string.Format("`{0}` = {1}{0}", m, ParamterPrefix));
                }
                // Throws when no non-key column remains, for example when updateFields names only
                // key or unknown columns. The finally in Batch still closes a connection it
                // opened.
                if (fieldUpdateParameters.Count() == 0)
                {
                    throw new NotSupportedException("Please set the updated no pk fields");
                }
                // Each key column becomes an equality condition, and conditions are joined with
                // "and" for compound keys.
                IEnumerable<string> pkConditionParameters = _tableHelper._pkFieldName.Select(m => string.Format("`{0}` = {1}{0}", m, ParamterPrefix));
                return string.Format("Update `{0}` set {1} where {2}", _tableHelper.TableName, string.Join(",", fieldUpdateParameters), string.Join(" and ", pkConditionParameters));
            }

            protected override void SetParameterValues(SQLiteCommand command, string tableName, string dbName, object data, bool isAutoGetUniqueId = true)
            {
                foreach (DbParameter parameter in command.Parameters)
                {
                    // Substring drops the "@" to compare with column names. The parameters filled
                    // are the SET columns plus the keys, which together are exactly the ones the
                    // SQL uses.
                    if (updateFields == null || updateFields.Contains(parameter.ParameterName.Substring(ParamterPrefix.Length)) || _tableHelper._pkFieldParameterName.Contains(parameter.ParameterName))
                    {
                        parameter.Value = _tableHelper._parameter2PropertyInfo[parameter.ParameterName].GetValue(data);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes one row per item, matched on all key columns. Only key parameters are added.
        /// </summary>
        private class BatchDeleteHelper : BatchBase
        {
            protected override void AddParameters(SQLiteCommand command)
            {
                foreach (var fieldParameter in _tableHelper._fieldSqliteParameterName2DbType)
                {
                    // Keeps only key parameters, which are all the DELETE text refers to.
                    if (_tableHelper._pkFieldParameterName.Contains(fieldParameter.Key))
                    {
                        command.Parameters.Add(fieldParameter.Key, fieldParameter.Value);
                    }
                }
            }

            protected override string GetSql()
            {
                IEnumerable<string> pkConditionParameters = _tableHelper._pkFieldName.Select(m => string.Format("`{0}` = {1}{0}", m, ParamterPrefix));
                return string.Format("Delete from `{0}` where {1}", _tableHelper.TableName, string.Join(" and ", pkConditionParameters));
            }

            /// <summary>
            /// Only key parameters exist on the command, so only key properties are read.
            /// </summary>
            protected override void SetParameterValues(SQLiteCommand command, string tableName, string dbName, object data, bool isAutoGetUniqueId = true)
            {
                foreach (DbParameter parameter in command.Parameters)
                {
                    parameter.Value = _tableHelper._parameter2PropertyInfo[parameter.ParameterName].GetValue(data);
                }
            }
        }

        /// <summary>
        /// Counts rows whose columns equal given values. Each instance serves one call, because
        /// Query stores the filter and the metadata in fields.
        /// </summary>
        private class QueryCountHelper
        {
            /// <summary>
            /// Set by Query before GetSql and AddParameters read it.
            /// </summary>
            protected TableInformationForSqlite _tableHelper;
            /// <summary>
            /// Column name to required value, taken from the caller for this call.
            /// </summary>
            private Dictionary<string, object> _whereFieldKeyValue;

            public QueryCountHelper() { }

            private string GetSql()
            {
                IEnumerable<string> fieldconditionParameters = _whereFieldKeyValue.Keys.Select(m => string.Format("`{0}` = {1}{0}", m, ParamterPrefix));
                return string.Format("select count(*) from `{0}` where {1}", _tableHelper.TableName, string.Join(" and ", fieldconditionParameters));
            }

            /// <summary>
            /// Walks the table's columns rather than the dictionary, so each parameter gets the
            /// column's DbType.
            /// </summary>
            private void AddParameters(SQLiteCommand command)
            {
                foreach (var fieldParameter in _tableHelper._fieldName2DbType)
                {
                    if (_whereFieldKeyValue.ContainsKey(fieldParameter.Key))
                    {
                        command.Parameters.Add(string.Format("{0}{1}", ParamterPrefix, fieldParameter.Key), fieldParameter.Value);
                    }
                }
            }

            /// <summary>
            /// Each value is read back from the dictionary by the parameter name minus "@".
            /// </summary>
            private void SetParameterValues(SQLiteCommand command, string tableName, string dbName)
            {
                foreach (DbParameter parameter in command.Parameters)
                {
                    parameter.Value = _whereFieldKeyValue[parameter.ParameterName.Substring(ParamterPrefix.Length)];
                }
            }

            /// <summary>
            /// An empty filter returns 0 without querying instead of counting all rows.
            /// tableModelType only matters on the first use of tableName.
            /// </summary>
            public int Query(SQLiteConnection connection, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, Type tableModelType)
            {
                if (whereFieldKeyValue.Count() == 0)
                {
                    return 0;
                }
                bool isOuterConnection = true;
                try
                {
                    if (connection.State == ConnectionState.Closed)
                    {
                        isOuterConnection = false;
                        connection.Open();
                    }
                    // Stored before GetSql, AddParameters and SetParameterValues, which all read
                    // it.
                    this._whereFieldKeyValue = whereFieldKeyValue;
                    _tableHelper = NewInstance(tableName, tableModelType);

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = GetSql();
                        if (CloudConfig.Instance.OutputSql)
                        {
                            LogFactory.LogInstance.WriteInfo(command.CommandText);
                        }
                        AddParameters(command);
                        SetParameterValues(command, tableName, dbName);
                        using (var reader = command.ExecuteReader())
                        {
                            // count(*) yields exactly one row even when nothing matches, so a
                            // single Read is enough. Convert.ToInt32 narrows SQLite's integer
                            // result.
                            reader.Read();
                            return Convert.ToInt32(reader[0]);
                        }
                    }
                }
                finally
                {
                    if (isOuterConnection == false)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes rows by equality on arbitrary columns, or deletes every row when _isDeleteAll is
        /// set. Per-call state lives in fields, so each instance serves one call.
        /// </summary>
        private class DeleteHelper
        {
            protected TableInformationForSqlite _tableHelper;
            private Dictionary<string, object> _whereFieldKeyValue;
            /// <summary>
            /// When true, the SQL has no WHERE clause and no parameters, so the filter dictionary
            /// is never read and may be null.
            /// </summary>
            private bool _isDeleteAll;

            public DeleteHelper() { }

            private string GetSql()
            {
                if (_isDeleteAll)
                {
                    // Removes all rows of the table.
                    return string.Format("delete from `{0}`", _tableHelper.TableName);
                }
                // For example, {Size: 0} yields: delete from `Foo` where `Size` = @Size.
                IEnumerable<string> fieldconditionParameters = _whereFieldKeyValue.Keys.Select(m => string.Format("`{0}` = {1}{0}", m, ParamterPrefix));
                return string.Format("delete from `{0}` where {1}", _tableHelper.TableName, string.Join(" and ", fieldconditionParameters));
            }

            private void AddParameters(SQLiteCommand command)
            {
                if (_isDeleteAll)
                {
                    return;
                }
                // Walks the table's columns so each parameter gets the column's DbType.
                foreach (var fieldParameter in _tableHelper._fieldName2DbType)
                {
                    if (_whereFieldKeyValue.ContainsKey(fieldParameter.Key))
                    {
                        command.Parameters.Add(string.Format("{0}{1}", ParamterPrefix, fieldParameter.Key), fieldParameter.Value);
                    }
                }
            }

            private void SetParameterValues(SQLiteCommand command, string tableName, string dbName)
            {
                if (_isDeleteAll)
                {
                    return;
                }
                foreach (DbParameter parameter in command.Parameters)
                {
                    // Fills each parameter from the current filter dictionary by the name minus
                    // "@".
                    parameter.Value = _whereFieldKeyValue[parameter.ParameterName.Substring(ParamterPrefix.Length)];
                }
            }

            /// <summary>
            /// Set first, so GetSql and the other steps see the mode. An empty filter without
            /// isDeleteAll returns 0 without touching the database, so an empty filter can't clear
            /// the table.
            /// </summary>
            public int Execute(SQLiteConnection connection, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, Type tableModelType, bool isDeleteAll = false)
            {
                this._isDeleteAll = isDeleteAll;
                if (isDeleteAll == false && whereFieldKeyValue.Count() == 0)
                {
                    return 0;
                }
                bool isOuterConnection = true;
                try
                {
                    if (connection.State == ConnectionState.Closed)
                    {
                        isOuterConnection = false;
                        connection.Open();
                    }
                    this._whereFieldKeyValue = whereFieldKeyValue;
                    _tableHelper = NewInstance(tableName, tableModelType);

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = GetSql();
                        if(CloudConfig.Instance.OutputSql)
                        {
                            LogFactory.LogInstance.WriteInfo(command.CommandText);
                        }
                        AddParameters(command);
                        SetParameterValues(command, tableName, dbName);
                        return command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    if (isOuterConnection == false)
                    {
                        connection.Close();
                    }
                }
            }

            /// <summary>
            /// Runs one DELETE per dictionary. The SQL and parameter list come from the first
            /// dictionary alone, so every later dictionary must hold at least the same keys, or the
            /// indexer throws KeyNotFoundException; extra keys are ignored. An empty list returns
            /// 0.
            /// </summary>
            public int Batch(SQLiteConnection connection, string tableName, string dbName, List<Dictionary<string, object>> whereFieldKeyValues, Type tableModelType)
            {
                if (whereFieldKeyValues.Count() == 0)
                {
                    return 0;
                }
                bool isOuterConnection = true;
                try
                {
                    if (connection.State == ConnectionState.Closed)
                    {
                        isOuterConnection = false;
                        connection.Open();
                    }
                    int count = 0;

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        // Must be set before GetSql and AddParameters, which shape the statement
                        // from this first filter.
                        this._whereFieldKeyValue = whereFieldKeyValues[0];
                        _tableHelper = NewInstance(tableName, tableModelType);
                        command.CommandText = GetSql();
                        if (CloudConfig.Instance.OutputSql)
                        {
                            LogFactory.LogInstance.WriteInfo(command.CommandText);
                        }
                        AddParameters(command);

                        foreach (var whr in whereFieldKeyValues)
                        {
                            // Swapped in for each filter so SetParameterValues reads that filter's
                            // values into the same parameters.
                            this._whereFieldKeyValue = whr;
                            SetParameterValues(command, tableName, dbName);
                            count += command.ExecuteNonQuery();
                        }
                    }
                    return count;
                }
                finally
                {
                    if (isOuterConnection == false)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Takes the Entity Framework Database's connection as a SQLiteConnection and delegates to
        /// the connection overload.
        /// </summary>
        public static int BatchInsert<T>(Database database, string tableName, string dbName, IEnumerable<T> insertDatas, bool isAutoGetUniqueId = true)
        {
            return BatchInsert<T>(database.Connection as SQLiteConnection, tableName, dbName, insertDatas, isAutoGetUniqueId);
        }

        /// <summary>
        /// A new helper is made for each call, because helpers keep per-call state in fields.
        /// </summary>
        public static int BatchInsert<T>(SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> insertDatas, bool isAutoGetUniqueId = true)
        {
            BatchInsertHelper helper = new BatchInsertHelper();
            return helper.Batch(connection, tableName, dbName, insertDatas, isAutoGetUniqueId);
        }

        /// <summary>
        /// Updates all non-key columns of each item's row.
        /// </summary>
        public static int BatchUpdate<T>(Database database, string tableName, string dbName, IEnumerable<T> updateDatas)
        {
            return BatchUpdate<T>(database.Connection as SQLiteConnection, tableName, dbName, updateDatas, null);
        }

        /// <summary>
        /// Updates only the named non-key columns of each item's row.
        /// </summary>
        public static int BatchUpdate<T>(Database database, string tableName, string dbName, IEnumerable<T> updateDatas, IEnumerable<string> updateFields)
        {
            return BatchUpdate<T>(database.Connection as SQLiteConnection, tableName, dbName, updateDatas, updateFields);
        }

        /// <summary>
        /// Without updateFields every non-key column is set. The true passed for isAutoGetUniqueId
        /// is not read by the update helper.
        /// </summary>
        public static int BatchUpdate<T>(SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> updateDatas, IEnumerable<string> updateFields = null)
        {
            BatchUpdateHelper helper = new BatchUpdateHelper();

            if (updateFields != null)
            {
                helper.SetUpdateFields(updateFields);
            }

            return helper.Batch(connection, tableName, dbName, updateDatas, true);
        }

        /// <summary>
        /// Deletes each item's row by its key values.
        /// </summary>
        public static int BatchDelete<T>(Database database, string tableName, string dbName, IEnumerable<T> deleteDatas)
        {
            return BatchDelete<T>(database.Connection as SQLiteConnection, tableName, dbName, deleteDatas);
        }

        /// <summary>
        /// Requires the model to have at least one [Key] property for the WHERE clause.
        /// </summary>
        public static int BatchDelete<T>(SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> deleteDatas)
        {
            BatchDeleteHelper helper = new BatchDeleteHelper();
            return helper.Batch(connection, tableName, dbName, deleteDatas, true);
        }

        /// <summary>
        /// Counts matching rows. An empty filter returns 0.
        /// </summary>
        public static int QueryCount(Database database, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, Type tableModelType)
        {
            QueryCountHelper helper = new QueryCountHelper();
            return helper.Query(database.Connection as SQLiteConnection, tableName, dbName, whereFieldKeyValue, tableModelType);
        }

        /// <summary>
        /// Deletes rows matching one filter. An empty filter deletes nothing and returns 0.
        /// </summary>
        public static int Delete(Database database, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, Type tableModelType)
        {
            DeleteHelper helper = new DeleteHelper();
            return helper.Execute(database.Connection as SQLiteConnection, tableName, dbName, whereFieldKeyValue, tableModelType);
        }

        /// <summary>
        /// Deletes rows for each filter in the list and returns the total rows removed.
        /// </summary>
        public static int Delete(Database database, string tableName, string dbName, List<Dictionary<string, object>> whereFieldKeyValue, Type tableModelType)
        {
            DeleteHelper helper = new DeleteHelper();
            return helper.Batch(database.Connection as SQLiteConnection, tableName, dbName, whereFieldKeyValue, tableModelType);
        }

        /// <summary>
        /// Passes a null filter with isDeleteAll true, which removes every row of the table.
        /// </summary>
        public static int DeleteAll(Database database, string tableName, string dbName, Type tableModelType)
        {
            DeleteHelper helper = new DeleteHelper();
            return helper.Execute(database.Connection as SQLiteConnection, tableName, dbName, null, tableModelType, true);
        }

        /// <summary>
        /// Runs a SELECT and copies each result row into a new T through reflection, honoring
        /// select and exclude field lists. Each instance serves one call.
        /// </summary>
        private class QueryHelper
        {

            /// <summary>
            /// int64 type
            /// </summary>
            private static readonly Type _int64Type = typeof(Int64);

            /// <summary>
            /// Set inside Batch before the SQL is built and rows are mapped.
            /// </summary>
            protected TableInformationForSqlite _tableHelper;
            private Dictionary<string, object> _whereFieldKeyValue;
            /// <summary>
            /// Raw condition text placed after "where" as given. It may not be combined with a
            /// non-empty _whereFieldKeyValue.
            /// </summary>
            private string _whereSql;

            /// <summary>
            /// A null or empty argument leaves the current set unchanged, which starts out empty.
            /// </summary>
            public void SetExcludeFieldNames(IEnumerable<string> fieldNames)
            {
                if (fieldNames != null && fieldNames.Count() > 0)
                {
                    this._excludeFieldNames = CollectionUtil.Hash_ConvertToHash(fieldNames);
                }
            }

            /// <summary>
            /// A null or empty argument leaves the current set unchanged, so the query selects *.
            /// </summary>
            public void SetSelectFieldNames(IEnumerable<string> fieldNames)
            {
                if (fieldNames != null && fieldNames.Count() > 0)
                {
                    this._selectFieldNames = CollectionUtil.Hash_ConvertToHash(fieldNames);
                }
            }

            /// <summary>
            /// Names skipped when copying columns into objects; the SELECT still returns those
            /// columns.
            /// </summary>
            private HashSet<string> _excludeFieldNames = new HashSet<string>();

            /// <summary>
            /// When non-empty, this replaces * in the select list and becomes the set of columns
            /// copied. The names must be property names, since _field2PropertyInfo is indexed by
            /// them.
            /// </summary>
            private HashSet<string> _selectFieldNames = new HashSet<string>();

            /// <summary>
            /// nullable type
            /// </summary>
            private static readonly HashSet<Type> _nullableType = new HashSet<Type>()
            {
                    typeof(DateTime?),
                    typeof(bool?),
                    typeof(int?),
                    typeof(byte?),
                    typeof(Int16?),
                    typeof(Int64?),
                    typeof(UInt32?),
                    typeof(UInt16?),
                    typeof(UInt64?),
                    typeof(char?),
                    typeof(double?),
                    typeof(decimal?),
            };

            public QueryHelper() { }

            private string GetSql()
            {
                string fieldName = "*";
                if (_selectFieldNames != null && _selectFieldNames.Count > 0)
                {
                    // Select names are joined as given, without backtick quoting.
                    fieldName = string.Join(",", _selectFieldNames);
                }
                if (_whereFieldKeyValue == null || _whereFieldKeyValue.Count == 0)
                {
                    if (string.IsNullOrEmpty(_whereSql))
                    {
                        // No filter of either kind, so every row is selected.
                        return string.Format("select {1} from `{0}`", _tableHelper.TableName, fieldName);
                    }
                    else
                    {
                        return string.Format("select {1} from `{0}` where {2}", _tableHelper.TableName, fieldName, _whereSql);
                    }
                }
                IEnumerable<string> fieldconditionParameters = _whereFieldKeyValue.Keys.Select(m => string.Format("`{0}` = {1}{0}", m, ParamterPrefix));
                return string.Format("select {2} from `{0}` where {1}", _tableHelper.TableName, string.Join(" and ", fieldconditionParameters), fieldName);
            }

            /// <summary>
            /// Adds no parameters when there is no equality filter, including when raw where text
            /// is used.
            /// </summary>
            private void AddParameters(SQLiteCommand command)
            {
                if (_whereFieldKeyValue == null || _whereFieldKeyValue.Count == 0)
                {
                    return;
                }
                foreach (var fieldParameter in _tableHelper._fieldName2DbType)
                {
                    if (_whereFieldKeyValue.ContainsKey(fieldParameter.Key))
                    {
                        command.Parameters.Add(string.Format("{0}{1}", ParamterPrefix, fieldParameter.Key), fieldParameter.Value);
                    }
                }
            }

            private void SetParameterValues(SQLiteCommand command, string tableName, string dbName)
            {
                if (_whereFieldKeyValue == null || _whereFieldKeyValue.Count == 0)
                {
                    return;
                }
                foreach (DbParameter parameter in command.Parameters)
                {
                    parameter.Value = _whereFieldKeyValue[parameter.ParameterName.Substring(ParamterPrefix.Length)];
                }
            }

            /// <summary>
            /// Runs the caller's complete SQL with no parameters. For each row, it builds T with
            /// its public parameterless constructor and copies each mapped column, or each select
            /// field, except excluded names. The result must therefore contain a column for every
            /// name copied.
            /// </summary>
            public IEnumerable<T> Batch<T>(SQLiteConnection connection, string tableName, string dbName, string sql)
            {
                bool isOuterConnection = true;
                try
                {
                    if (connection.State == ConnectionState.Closed)
                    {
                        isOuterConnection = false;
                        connection.Open();
                    }
                    List<T> result = new List<T>();

                    Type type = typeof(T);
                    // Gets or creates metadata for typeof(T); its columns decide which reader
                    // columns are copied.
                    _tableHelper = NewInstance(tableName, type);
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        if (CloudConfig.Instance.OutputSql)
                        {
                            LogFactory.LogInstance.WriteInfo(command.CommandText);
                        }
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Looks up T's public parameterless constructor on every row and
                                // invokes it to make a fresh object.
                                object tData = type.GetConstructor(new Type[0]).Invoke(new object[0]);
                                // Rebuilt for each row from the same keys, so every row copies the
                                // same columns.
                                IEnumerable<string> fields = _tableHelper._fieldName2DbType.Keys.ToList();
                                if (_selectFieldNames != null && _selectFieldNames.Count > 0)
                                {
                                    fields = _selectFieldNames;
                                }
                                foreach (var fieldName in fields)
                                {
                                    if (_excludeFieldNames.Contains(fieldName))
                                    {
                                        continue;
                                    }
                                    var valueText = reader[fieldName];
                                    // DBNull becomes null, and the property then keeps the value
                                    // the constructor gave it.
                                    var value = valueText is DBNull ? null : valueText;
                                    if (value != null)
                                    {
                                        // Types in _nullableType get the reader value assigned as
                                        // is. Others go through Convert.ChangeType; for example,
                                        // an int property receives SQLite's long value converted
                                        // to int.
                                        if (_nullableType.Contains(_tableHelper._field2PropertyInfo[fieldName].PropertyType))
                                        {
                                            _tableHelper._field2PropertyInfo[fieldName].SetValue(tData, value);
                                        }
                                        else
                                        {
                                            _tableHelper._field2PropertyInfo[fieldName].SetValue(tData, Convert.ChangeType(value, _tableHelper._field2PropertyInfo[fieldName].PropertyType));
                                        }
                                    }
                                }
                                // Every row read produces one element; the list is fully built
                                // before the connection is closed.
                                result.Add((T)tData);
                            }
                        }
                    }

                    return result;
                }
                finally
                {
                    if (isOuterConnection == false)
                    {
                        connection.Close();
                    }
                }
            }

            /// <summary>
            /// Builds SELECT from the equality filter or the raw where text, binds the filter
            /// values, and maps rows the same way as the SQL overload.
            /// </summary>
            public IEnumerable<T> Batch<T>(SQLiteConnection connection, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, string whereSql)
            {
                bool isOuterConnection = true;
                try
                {
                    if (connection.State == ConnectionState.Closed)
                    {
                        isOuterConnection = false;
                        connection.Open();
                    }
                    // Both filter kinds at once are rejected. This check runs after the connection
                    // may have been opened, and the finally below closes it.
                    if (whereFieldKeyValue != null && whereFieldKeyValue.Count > 0 && !string.IsNullOrEmpty(whereSql))
                    {
                        throw new Exception("Where field key value and where sql can't set both.");
                    }
                    // Stored before GetSql, which picks the query form from these fields.
                    this._whereSql = whereSql;
                    List<T> result = new List<T>();
                    this._whereFieldKeyValue = whereFieldKeyValue;
                    Type type = typeof(T);
                    _tableHelper = NewInstance(tableName, type);
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = GetSql();
                        if (CloudConfig.Instance.OutputSql)
                        {
                            LogFactory.LogInstance.WriteInfo(command.CommandText);
                        }
                        AddParameters(command);
                        SetParameterValues(command, tableName, dbName);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                object tData = type.GetConstructor(new Type[0]).Invoke(new object[0]);
                                IEnumerable<string> fields = _tableHelper._fieldName2DbType.Keys.ToList();
                                if (_selectFieldNames != null && _selectFieldNames.Count > 0)
                                {
                                    fields = _selectFieldNames;
                                }
                                foreach (var fieldName in fields)
                                {
                                    if (_excludeFieldNames.Contains(fieldName))
                                    {
                                        continue;
                                    }
                                    var valueText = reader[fieldName];
                                    var value = valueText is DBNull ? null : valueText;
                                    if (value != null)
                                    {
                                        if (_nullableType.Contains(_tableHelper._field2PropertyInfo[fieldName].PropertyType))
                                        {
                                            _tableHelper._field2PropertyInfo[fieldName].SetValue(tData, value);
                                        }
                                        else
                                        {
                                            _tableHelper._field2PropertyInfo[fieldName].SetValue(tData, Convert.ChangeType(value, _tableHelper._field2PropertyInfo[fieldName].PropertyType));
                                        }
                                    }
                                }
                                // Every row read produces one element, built from the
                                // filter-driven SELECT.
                                result.Add((T)tData);
                            }
                        }
                    }

                    return result;
                }
                finally
                {
                    if (isOuterConnection == false)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Takes the Entity Framework Database's connection as a SQLiteConnection and delegates to
        /// the connection overload.
        /// </summary>
        public static IEnumerable<T> Query<T>(Database database, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, IEnumerable<string> excludeFields, IEnumerable<string> selectFields = null, string wheresql = null)
        {
            return Query<T>(database.Connection as SQLiteConnection, tableName, dbName, whereFieldKeyValue, excludeFields, selectFields, wheresql);
        }

        /// <summary>
        /// Runs caller-written SQL. Only the select list is configurable here; no columns are
        /// excluded.
        /// </summary>
        public static IEnumerable<T> QueryWithSql<T>(Database database, string tableName, string dbName, string sql, IEnumerable<string> selectFields = null)
        {
            QueryHelper helper = new QueryHelper();
            if (selectFields != null && selectFields.Count() > 0)
            {
                helper.SetSelectFieldNames(selectFields);
            }
            return helper.Batch<T>(database.Connection as SQLiteConnection, tableName, dbName, sql);
        }

        /// <summary>
        /// Applies the exclude and select lists before running. whereFieldKeyValue and wheresql are
        /// mutually exclusive.
        /// </summary>
        public static IEnumerable<T> Query<T>(SQLiteConnection connection, string tableName, string dbName, Dictionary<string, object> whereFieldKeyValue, IEnumerable<string> excludeFields, IEnumerable<string> selectFields = null, string wheresql = null)
        {
            QueryHelper helper = new QueryHelper();
            if (excludeFields != null && excludeFields.Count() > 0)
            {
                helper.SetExcludeFieldNames(excludeFields);
            }
            if (selectFields != null && selectFields.Count() > 0)
            {
                helper.SetSelectFieldNames(selectFields);
            }
            return helper.Batch<T>(connection, tableName, dbName, whereFieldKeyValue, wheresql);
        }


        // table's incremental pid
        private static readonly Dictionary<string, string> _table2Pid = new Dictionary<string, string>
        {
            {ExchangeTableInformation.FolderTableName,"UniqueId"},
            {ExchangeTableInformation.MailItemTableName,"UniqueId"},
            {ExchangeTableInformation.MailboxTableName,"UniqueId"},

            {SharePointTableInformation.ArcWebTableName,"PID" },
            {SharePointTableInformation.ArcListTableName,"PID" },
            {SharePointTableInformation.ArcContentTypeTableName,"PID" },
            {SharePointTableInformation.ArcFieldTableName,"PID" },
            {SharePointTableInformation.ArcFolderTableName,"PID" },
            {SharePointTableInformation.ArcViewTableName,"PID" },
        };

        /// <summary>
        /// Database name to (table name to id counter). It is null until InitIncrementPID runs, and
        /// it is set back to null by ResetIncrementPID, UpdateIncrementPID and the registered
        /// dispose action.
        /// </summary>
        private static Dictionary<string, Dictionary<string, TableIncrementPid>> _DbTableIncrmentPid = null;

        /// <summary>
        /// Guards loading, resetting and drawing from the counter map.
        /// </summary>
        private static LockObject _lock = new LockObject();

        /// <summary>
        /// Drops the loaded counters so the next InitIncrementPID reloads them from the store.
        /// </summary>
        public static void ResetIncrementPID()
        {
            lock (_lock)
            {
                _DbTableIncrmentPid = null;
            }
        }

        /// <summary>
        /// initial table increment pid from db
        /// </summary>
        /// <param name="funcGetIncrementPIDData"></param>
        public static void InitIncrementPID(Func<IEnumerable<IIncrementalPid>> funcGetIncrementPIDData)
        {
            // Double-checked load: the outer test skips the lock once loaded, and the inner test
            // keeps two threads from both loading. While loaded, the delegate is not called, so
            // newer stored values are ignored until a reset.
            if (_DbTableIncrmentPid == null)
            {
                lock (_lock)
                {
                    if (_DbTableIncrmentPid == null)
                    {
                        Dictionary<string, Dictionary<string, TableIncrementPid>> dbTableIncrmentPid = new Dictionary<string, Dictionary<string, TableIncrementPid>>();

                        // Asks the caller for the stored counters, with one record per database.
                        IEnumerable<IIncrementalPid> increments = funcGetIncrementPIDData();

                        JavaScriptSerializer serialize = new JavaScriptSerializer();

                        foreach (var pidData in increments)
                        {
                            string dataJson = pidData.DbIncrementStringValue;
                            Dictionary<string, TableIncrementPid> table2Pid;
                            // Each record holds a JSON array of TableIncrementPid for one
                            // database, indexed here by TableName. A repeated DbName makes the Add
                            // below throw, which leaves the map null.
                            table2Pid = CollectionUtil.Dic_ConvertToDictionary(serialize.Deserialize<List<TableIncrementPid>>(dataJson), m => m.TableName);
                            dbTableIncrmentPid.Add(pidData.DbName, table2Pid);
                        }
                        // Assigned only after the full build, so other threads never see a partly
                        // filled map.
                        _DbTableIncrmentPid = dbTableIncrmentPid;

                        // Registers a reset that clears the counters when static objects are
                        // disposed. It is registered again on each successful load.
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                        {
                            _DbTableIncrmentPid = null;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// update table increment pid to db
        /// </summary>
        /// <param name="funcGetIncrementPIDData"></param>
        /// <param name="actionInsertUpdate">insert new increment pid, update exist increment pid</param>
        public static void UpdateIncrementPID(Func<IEnumerable<IIncrementalPid>> funcGetIncrementPIDData, Action<IEnumerable<IIncrementalPid>, IEnumerable<IIncrementalPid>> actionInsertUpdate)
        {
            // Syncs in-memory counters back to the store. It reads the current records and
            // overwrites those whose database has loaded counters, removing those databases from
            // the map, so the entries left are new databases to insert. The caller's action
            // persists both lists. Afterwards the map is cleared, so InitIncrementPID must run
            // again before more ids are drawn.
            IEnumerable<IIncrementalPid> dbIncrementPIDData = funcGetIncrementPIDData();

            List<IIncrementalPid> updateIncrementPIDs = new List<IIncrementalPid>();

            JavaScriptSerializer serialize = new JavaScriptSerializer();

            foreach (var exist in dbIncrementPIDData)
            {
                Dictionary<string, TableIncrementPid> tableIncrementPids;
                if (_DbTableIncrmentPid.TryGetValue(exist.DbName, out tableIncrementPids))
                {
                    List<TableIncrementPid> tableIncrementPidList = tableIncrementPids.Values.ToList();

                    // Removal matters: the insert loop below treats every database still in the
                    // map as having no stored record.
                    _DbTableIncrmentPid.Remove(exist.DbName);

                    // Serializes all of this database's counters into the stored record, replacing
                    // its old JSON.
                    exist.DbIncrementStringValue = serialize.Serialize(tableIncrementPidList);

                    updateIncrementPIDs.Add(exist);
                }
            }

            List<IIncrementalPid> insertIncrementPIDs = new List<IIncrementalPid>();

            foreach (var keyValue in _DbTableIncrmentPid)
            {
                List<TableIncrementPid> tableIncrementPidList = keyValue.Value.Values.ToList();

                // New record for a database that had counters in memory but no row in the store.
                DefaultIncrementPid inc = new DefaultIncrementPid()
                {
                    DbName = keyValue.Key,
                    DbIncrementStringValue = serialize.Serialize(tableIncrementPidList),
                };
                insertIncrementPIDs.Add(inc);
            }

            // Receives the new records first and the changed existing records second.
            actionInsertUpdate(insertIncrementPIDs, updateIncrementPIDs);
            _DbTableIncrmentPid = null;
        }

        /// <summary>
        /// get next  db increment pid
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static long GetTableIncrementPID(string dbName, string tableName)
        {
            // The lock gives concurrent inserts distinct ids. Missing database and table entries
            // are created on demand, and the id returned is whatever GetNextId yields from that
            // table's counter.
            lock (_lock)
            {
                Dictionary<string, TableIncrementPid> dbTableMax;
                if (!_DbTableIncrmentPid.TryGetValue(dbName, out dbTableMax))
                {
                    dbTableMax = new Dictionary<string, TableIncrementPid>();
                    _DbTableIncrmentPid.Add(dbName, dbTableMax);
                }
                TableIncrementPid tableMax;
                if (!dbTableMax.TryGetValue(tableName, out tableMax))
                {
                    tableMax = new TableIncrementPid(tableName);
                    dbTableMax.Add(tableName, tableMax);
                }
                return tableMax.GetNextId();
            }
        }

    }
}
