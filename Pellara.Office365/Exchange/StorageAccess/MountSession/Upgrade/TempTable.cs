/*
 * Table checks used by the upgrade steps. CheckUniqueId compares a table's smallest UniqueId with
 * the table's start index and can shift all ids upward. CheckDataMissing is a hook that the base
 * class and the folder check leave empty. The owning DbVersion is kept so its ErrorInCorrect flag
 * can switch correction off.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade
{
    internal class CheckTable
    {
        protected DbVersion DbVersion;
        internal CheckTable(DbVersion version)
        {
            DbVersion = version;
        }

        /// <summary>
        /// Returns true only when it ran the correcting update. An empty table, a table at or above
        /// the start index, or a low range with needCorrect false or ErrorInCorrect true all return
        /// false, and a low range is still logged and added to sb. tableName goes into the SQL text
        /// directly; the caller shown passes fixed names.
        /// </summary>
        public virtual bool CheckUniqueId(ContextForUpgrade context, bool needCorrect, System.Text.StringBuilder sb, string tableName, long tableStartIndex)
        {
            
            string sql = string.Format("select min(uniqueid) from {0}", tableName);
            using (var resultReader = context.ExecuteSqlQuery(sql))
            {
                if (resultReader.Read())
                {
                    // min() over an empty table gives one NULL row, treated as nothing to check.
                    if (resultReader[0] is DBNull)
                    {
                        //nothing
                    }
                    else
                    {
                        long tableMinIndex = Convert.ToInt64(resultReader[0]);
                        if (tableMinIndex < tableStartIndex)
                        {
                            string message = string.Format("table {0} 's unique id is not right, the min of the unique id is {1} , it is less than {0} start index:{2}.", tableName, tableMinIndex, tableStartIndex);
                            sb.AppendLine(message);
                            LogFactory.LogInstance.WriteLog(Log.LogLevel.Warning, message);

                            if (needCorrect && !DbVersion.ErrorInCorrect)
                            {
                                //update the database with uniqueId add uniqueIdBase
                                string updateSql = string.Format("update {0} set UniqueId = UniqueId + {1} ", tableName, tableStartIndex+1);
                                // Every id moves up by start index + 1, keeping order and gaps.
                                // Example: start index 1000 and min 5 give an offset of 1001, so
                                // the new min is 1006, above the start index.
                                int result = context.ExecuteDdl(updateSql);
                                LogFactory.LogInstance.WriteLog(Log.LogLevel.Warning, string.Format("upgrade {0} by add a const value successful, total upgrade count is {1}.", tableName, result));
                                return true;
                            }
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteLog(Log.LogLevel.Info, string.Format("table {0} is right.", tableName));
                            return false;
                        }
                    }
                }
            }

            // Reached for an empty table and for a low range that was not corrected.
            return false;
        }

        public virtual void CheckDataMissing(ContextForUpgrade context, bool needCorrect, System.Text.StringBuilder sb)
        {
        
        }
    }

    internal class CheckItemTable : CheckTable
    {
        internal CheckItemTable(DbVersion version):base(version)
        {
        }
    }
    
    internal class CheckFolderTable : CheckTable
    {
        internal CheckFolderTable(DbVersion version):base(version)
        {
        }

        public Dictionary<string, List<string>> MissingMailboxToFolderIds { get; private set; }

        public override void CheckDataMissing(ContextForUpgrade context, bool needCorrect, System.Text.StringBuilder sb)
        {
        }

        /// <returns>将查询到的第一列，作为id添加到Hash，其他的列通过action进行返回</returns>
        private HashSet<string> GetIdsHash(ContextForUpgrade context, string sql, Action<SQLiteDataReader> readOtherProperties = null)
        {
            // Ids are the first column as text; NULL values and values of five characters or fewer
            // are skipped, and the callback runs only for rows whose id was kept.
            using (var resultReader = context.ExecuteSqlQuery(sql))
            {
                HashSet<string> ids = new HashSet<string>();
                while (resultReader.Read())
                {
                    if (resultReader[0] is DBNull)
                    {
                        continue;
                    }
                    string folderId = resultReader[0].ToString();
                    if (folderId.Length > 5)
                    {
                        ids.Add(resultReader[0].ToString());
                        if (readOtherProperties != null)
                        {
                            readOtherProperties(resultReader);
                        }
                    }
                }
                return ids;
            }
        }
    }

}
