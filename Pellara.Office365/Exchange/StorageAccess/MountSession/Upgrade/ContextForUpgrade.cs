/*
 * Upgrades the SQLite catalog databases of an earlier backup session, and wraps one SQLite
 * connection that upgrade steps use to run SQL. The static Upgrade picks the session folder to
 * check and reads its GRT\Version.log. It asks DbVersion for the ordered steps newer than that
 * version and runs each step's Up on a temporary copy through UpgradeInTempFolder. It then copies
 * back only the files a step changed and records the newest version. An instance opens its
 * connection in the constructor and holds at most one transaction at a time; Dispose closes the
 * connection and clears the pools so the database files can be replaced.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.Data.Account;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade
{
    /// <summary>
    /// Instances come from CreateContext for one database file, and the connection is open from
    /// construction until Dispose, so callers wrap the context in a using block as
    /// DbVersion6_5_4175_339.Up does.
    /// </summary>
    public class ContextForUpgrade : IDisposable
    {
        /// <summary>
        /// Connect is used by every command made here; Transaction is non-null only between
        /// StartTransaction and CommitTransaction.
        /// </summary>
        private SQLiteConnection Connect = null;
        private SQLiteTransaction Transaction = null;

        /// <summary>
        /// CreateContext passes null here.
        /// </summary>
        private Func<string> GetPreDbFile;

        public static ContextForUpgrade CreateContext(string fileName)
        {
            return new ContextForUpgrade(fileName, null);
        }

        public SQLiteConnection SqlConnect
        {
            get
            {
                return Connect;
            }
        }

        public string DbFileName { get; private set; }

        public IEwsServiceAdapter<Office365.Exchange.Progress.IJobProgress> EwsServiceAdapter
        {
            get;
            set;
        }

        public OrganizationAdminInfo AdminInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Opening the connection at once lets every query method assume an open connection, and
        /// any error opening the file surfaces from construction.
        /// </summary>
        protected ContextForUpgrade(string fileName, Func<string> getPreDbFile)
        {
            this.DbFileName = fileName;
            this.GetPreDbFile = getPreDbFile;

            Connect = new SQLiteConnection();
            Connect.ConnectionString = GetConnectStr(fileName);
            // 准备使用连接 
            Connect.Open();
        }

        /// <summary>
        /// Only one transaction may be pending: a second call before CommitTransaction throws
        /// InvalidOperationException instead of nesting.
        /// </summary>
        public void StartTransaction()
        {
            if (Transaction != null)
            {
                throw new InvalidOperationException("pref transaction not commit or rollback.");
            }
            Transaction = Connect.BeginTransaction();
        }

        /// <summary>
        /// Rolls the pending transaction back when isRollback is true and commits it otherwise;
        /// both branches clear Transaction so StartTransaction can run again, and a call with
        /// nothing pending throws.
        /// </summary>
        public void CommitTransaction(bool isRollback)
        {
            if (Transaction == null)
            {
                throw new InvalidOperationException("please start transaction first.");
            }

            if (isRollback)
            {
                Transaction.Rollback();
                Transaction = null;
            }
            else
            {
                Transaction.Commit();
                Transaction = null;
            }
        }

        private static string GetConnectStr(string fileName)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = fileName;
            // SQLite leaves foreign key enforcement off per connection unless asked, so this makes
            // writes on the connection respect declared references.
            builder.ForeignKeys = true;
            return builder.ToString();
        }

        /// <summary>
        /// Returns true on every path that does not throw. With isBackup, sqliteFolder is taken to
        /// sit two levels under the backup set (backupSet\session\sqliteFolder) and the session
        /// checked is the one before the current one; without it, the parent of sqliteFolder is
        /// itself the session checked.
        /// </summary>
        public static bool Upgrade(string sqliteFolder, Func<string> getPreDbFile, bool isBackup = true)
        {
            // Rebuilds the registry of known versions, which GetDbVersionFromFile and
            // GetNeedUpgradeVersions read.
            DbVersion.InitDbVersion();

            string sqliteFolderFullPath = sqliteFolder;

            // Each branch adds at most one folder, so the loop below runs zero or one time.
            List<string> needCheckFolders = new List<string>(1);
            if (isBackup)
            {
                string session = IOEx.GetParentDirectory(sqliteFolderFullPath);
                string backupSet = IOEx.GetParentDirectory(session);
                if (!IOEx.DirectoryExist(backupSet))
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, "it is a new session, not upgrade the database.");
                    return true;
                }

                List<string> sessions = IOEx.FindDirectories(backupSet, false);
                // Sorting by name puts the last entry in name order at the end; with timestamped
                // names like the one noted below this is also time order.
                sessions.Sort();
                if (sessions.Count == 0)
                {
                    // no session
                    return true;
                }
                else
                {
                    // Example: sessions [S1, S2, S3] with current S3 give pre = 1, so S2 is
                    // checked; if the current session is not in the list, S3 is checked; with [S1]
                    // and current S1, pre becomes -1 and nothing is upgraded.
                    int pre = sessions.Count - 1;
                    if (sessions[pre] == session)
                    {
                        pre--;
                    }

                    if (pre < 0)
                    {
                        // the current session is the first session in the backupset
                        return true;
                    }
                    else
                    {
                        // pre like ...\Backup_20191204144130\Session_001_20191204144130
                        needCheckFolders.Add(sessions[pre]);
                    }
                }
            }
            else
            {
                // the folder for mounted dismounted from the support virtual drive
                string preSession = IOEx.GetParentDirectory(sqliteFolderFullPath);
                needCheckFolders.Add(preSession);
            }

            foreach (var sessionItem in needCheckFolders)
            {
                // From here on sqliteFolderFullPath means the session's GRT folder, which holds
                // the databases and Version.log.
                sqliteFolderFullPath = IOEx.PathCombine(sessionItem, "GRT");
                string versionFile = IOEx.PathCombine(sqliteFolderFullPath, "Version.log");
                DbVersion currentDbVersion = null;
                List<DbVersion> upgradeVersions = null;
                bool result = false;

                // A missing Version.log reads as Version0, so every later version comes back as a
                // step.
                upgradeVersions = GetUpgradeVersions(versionFile, out currentDbVersion);
                if (upgradeVersions.Count <= 0)
                {
                    continue;
                }

                bool isUpgradeToNewestVersion = false;
                foreach (var item in upgradeVersions)
                {
                    // The non-short-circuit |= calls IsNeedUpgrade on every step rather than
                    // stopping at the first true.
                    isUpgradeToNewestVersion |= item.IsNeedUpgrade(sqliteFolderFullPath);
                }
                if (!isUpgradeToNewestVersion)
                {
                    // update the version information.
                    LogFactory.LogInstance.WriteInfo(string.Format("{0} is newest version.", sqliteFolderFullPath));

                    // In this path only a missing version file is written; an existing file is
                    // left as it is.
                    if (!IOEx.FileExist(versionFile))
                    {
                        DbVersion.WriteNewestDbVersionToFile(versionFile);
                    }
                    continue;
                }

                // backup it at first and copy to the temp folder
                Office365.Exchange.Data.TempFolderObj.TempFolderForUpgradeDatabaseObj tempFolder =
                    Office365.Exchange.Data.TempFolderObj.NewUpgradeDbTempFolderObj();
                LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("start copy file {0} to the temp folder ", sqliteFolderFullPath));

                // Steps run on a copy, so a failing step leaves the session's own files untouched;
                // the copy is deleted in finally either way.
                var tempDbFolder = tempFolder.CopyCatalogToTemp(sqliteFolderFullPath);
                try
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("Check the session database, the sqlite folder path is {0}, the temp folder path is {1}.", sqliteFolderFullPath, tempDbFolder));
                    List<string> copyFiles = null;

                    result = UpgradeInTempFolder(tempDbFolder, currentDbVersion, upgradeVersions, getPreDbFile, out copyFiles);

                    LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("Check the session finished:{1}, if true will copy db from temp path {0},.", tempDbFolder, result));
                    if (result)
                    {
                        // clear the connect in the pool for release the file that will be covered.
                        SQLiteConnection.ClearAllPools();
                        // The forced collection and finalizer wait follow the pool clear so SQLite
                        // objects no longer referenced release their file handles before the copy
                        // overwrites the files.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // Only the files listed in copyFiles are written back into the GRT folder.
                        tempFolder.CopyTempToCurrentCatalog(sqliteFolderFullPath, true, true, copyFiles);
                    }

                    // The newest version is recorded even when result is false, so the session is
                    // not processed again; this is skipped when a step throws, leaving the old
                    // version for the next run.
                    DbVersion.WriteNewestDbVersionToFile(versionFile);
                    continue;
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex);
                    throw;
                }
                finally
                {
                    tempFolder.DeleteTempFolder();
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("Check the session finished, delete the temp folder {0}.", tempDbFolder));
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the steps in list order on the temp folder and returns true when any step's Up
        /// returned true; copyFiles is the union of the files recorded by the steps that returned
        /// true. Example: steps A returning true and B returning false give true, with only A's
        /// files listed.
        /// </summary>
        private static bool UpgradeInTempFolder(string catalogFolder, DbVersion currentDbVersion, List<DbVersion> upgradeVersions, Func<string> getPreDbFile, out List<string> copyFiles)
        {
            DbVersion lastVersion = currentDbVersion;
            bool result = false;
            HashSet<string> copyFileHash = new HashSet<string>();

            foreach (var item in upgradeVersions)
            {
                DbVersion copyItem = item;
                try
                {
                    // Each step resolves its catalog files from CatalogFolder, which here points
                    // at the temp copy.
                    item.CatalogFolder = catalogFolder;
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("upgrade database version from {0} to {1} start.", lastVersion.DatabaseVersion.ToString(), copyItem.DatabaseVersion.ToString()));
                    bool updateItemResult = item.Up();
                    result |= updateItemResult;
                    if (updateItemResult)
                    {
                        item.AddToCopyFileHash(copyFileHash);
                    }
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("upgrade database version from {0} to {1} end successfully.", lastVersion.DatabaseVersion.ToString(), copyItem.DatabaseVersion.ToString()));

                    // lastVersion only feeds the log text, supplying the from version for the next
                    // step.
                    lastVersion = item;
                    continue;
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex);
                    string error = string.Format("upgrade database version from {0} to {1} failed.", lastVersion.DatabaseVersion.ToString(), copyItem == null ? "" : copyItem.DatabaseVersion.ToString());
                    // The first failing step ends the chain; its error is wrapped with
                    // RetryStatus.Finished and rethrown, and Upgrade then deletes the temp folder.
                    throw Office365Exception.CatchOffice365Exception(ex, error, RetryStatus.Finished);
                }
                finally
                {
                    // Each step is disposed whether it succeeded or not; the steps are clones, so
                    // the shared registry objects are not touched.
                    item.Dispose();
                }
            }

            copyFiles = copyFileHash.ToList();
            return result;
        }

        /// <summary>
        /// Returns the count from ExecuteNonQuery; CheckUniqueId uses this for an UPDATE, where it
        /// is the number of rows changed.
        /// </summary>
        public int ExecuteDdl(string sql)
        {
            using (var dbCommand = new SQLiteCommand(sql, Connect))
            {
                return dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The caller owns the returned command and must dispose it.
        /// </summary>
        public SQLiteCommand NewCommand(string sql)
        {
            return new SQLiteCommand(sql, Connect);
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row or the value is
        /// NULL; for example select min(uniqueid) on an empty table yields NULL and so null.
        /// </summary>
        public object ExecuteSqlQueryReturnFirstOrNull(string sql)
        {
            using (SQLiteDataReader dbReader = ExecuteSqlQuery(sql))
            {
                if (dbReader.Read())
                {
                    if (dbReader[0] is System.DBNull)
                    {
                        return null;
                    }
                    return dbReader[0];
                }
            }

            return null;
        }

        /// <summary>
        /// The caller must dispose the returned reader; the command itself is disposed as this
        /// method returns.
        /// </summary>
        public SQLiteDataReader ExecuteSqlQuery(string sql)
        {
            using (SQLiteCommand dbCommand = new SQLiteCommand(sql, Connect))
            {
                return dbCommand.ExecuteReader();
            }
        }

        /// <summary>
        /// The table name is bound as a parameter rather than placed in the SQL text, and the
        /// result is true only when a row comes back with a non-null name.
        /// </summary>
        private bool IsTableExist(string tableName)
        {
            string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName";
            using (SQLiteCommand dbCommand = NewCommand(sql))
            {
                dbCommand.Parameters.AddWithValue("@tableName", tableName);
                using (SQLiteDataReader dbReader = dbCommand.ExecuteReader())
                {
                    return dbReader.Read() && !(dbReader[0] is System.DBNull);
                }
            }
        }

        /// <summary>
        /// currentDbVersion is the version recorded in the file, or Version0 when there is none,
        /// and the list holds new clones of every later version in ascending order.
        /// </summary>
        private static List<DbVersion> GetUpgradeVersions(string versionFile, out DbVersion currentDbVersion)
        {
           currentDbVersion = DbVersion.GetDbVersionFromFile(versionFile);

            return DbVersion.GetNeedUpgradeVersions(currentDbVersion);
        }

        /// <summary>
        /// Closes and disposes the connection, then clears all pools and forces finalization so
        /// this process no longer holds the database file open.
        /// </summary>
        public void Dispose()
        {
            if (Connect != null)
            {
                Connect.Close();
                Connect.Dispose();
            }
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

    }


}
