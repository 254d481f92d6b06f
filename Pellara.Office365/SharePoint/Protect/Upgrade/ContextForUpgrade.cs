/*
 * Upgrades the SQLite catalog databases under a mount folder to the newest schema version listed
 * in DbVersion. Upgrade reads the version recorded in the folder's Version.log and asks DbVersion
 * for every newer version. If any of them needs work, it copies the catalog to a temporary folder
 * and runs each version's Up step on each .sqlite file there, one transaction per file. It then
 * copies the upgraded files back, records the newest version and deletes the temporary folder.
 * Each ContextForUpgrade owns one open connection and at most one open transaction, which a
 * version step uses to run its SQL.
 */
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Data.SQLite;
using System.Data.Common;

namespace Pellara.Office365.SharePoint.Protect.Upgrade
{
    /// <summary>
    /// One instance is one open connection to one database file; StartTransaction and
    /// CommitTransaction must be called in pairs on it.
    /// </summary>
    public class ContextForUpgrade : IDisposable
    {
        /// <summary>
        /// Gives version steps the open connection for their own commands; this context still owns
        /// it and closes it in Dispose.
        /// </summary>
        public SQLiteConnection SqlConnect { get { return Connect; } }
        public string DbFileName { get; private set; }

        SQLiteConnection Connect = null;
        /// <summary>
        /// The single outstanding transaction, or null when none is open; StartTransaction and
        /// CommitTransaction use it to enforce pairing.
        /// </summary>
        SQLiteTransaction Transaction = null;


        /// <summary>
        /// Opens the connection at once, so a file that cannot be opened fails here, before any
        /// transaction exists.
        /// </summary>
        protected ContextForUpgrade(string fileName)
        {
            this.DbFileName = fileName;
            this.Connect = new SQLiteConnection();
            Connect.ConnectionString = GetConnectStr(fileName);
            this.Connect.Open();
        }

        public void StartTransaction()
        {
            // Refuses to start a second transaction while one is still open, because a transaction
            // is only ever cleared by CommitTransaction.
            if (this.Transaction != null)
            {
                throw new InvalidOperationException("pref transaction not commit or rollback.");
            }
            this.Transaction = this.Connect.BeginTransaction();
        }
        /// <summary>
        /// With isRollback true the work is rolled back, otherwise it is committed; either way the
        /// field is cleared so StartTransaction can be called again.
        /// </summary>
        public void CommitTransaction(bool isRollback)
        {
            if (Transaction == null)
            {
                throw new InvalidOperationException("please start transaction first.");
            }
            if (isRollback)
            {
                this.Transaction.Rollback();
                this.Transaction = null;
            }
            else
            {
                this.Transaction.Commit();
                this.Transaction = null;
            }
        }

        static string GetConnectStr(string fileName)
        {
            SQLiteConnectionStringBuilder csb = new SQLiteConnectionStringBuilder();
            csb.DataSource = fileName;
            // Turns on foreign key enforcement, so upgrade SQL that breaks a foreign key fails and
            // the transaction can be rolled back.
            csb.ForeignKeys = true;
            return csb.ToString();
        }

        public static void Init()
        {
        }

        /// <summary>
        /// Always returns true; failures surface as exceptions. Example: if Version.log is missing,
        /// the current version is Version0 and every newer known version is a candidate.
        /// </summary>
        public static bool Upgrade(string mountFolder, bool isBackup = true)
        {
            DbVersion.InitDbVersion();
            var versionFile = IOEx.PathCombine(mountFolder, "Version.log");

            DbVersion currentVersion = null;
            List<DbVersion> upgradeVersions = null;

            upgradeVersions = GetUpgradeVersions(versionFile, out currentVersion);

            // An empty list means the recorded version is already the newest, so nothing is copied
            // and Version.log is left as it is.
            if (upgradeVersions.Count > 0)
            {
                bool isNeedUpgrade = false;
                foreach (var upgradeVersion in upgradeVersions)
                {
                    // The OR means that one version reporting work is enough to run the whole
                    // upgrade; here each version is asked about the mount folder, while later it
                    // is asked about each .sqlite file.
                    isNeedUpgrade |= upgradeVersion.IsNeedUpgrade(mountFolder);
                }

                if (!isNeedUpgrade)
                {
                    LogFactory.LogInstance.WriteInfo(string.Format("{0} is newest version.", mountFolder));
                    // Writes Version.log only when it is missing, so a folder that needed no work
                    // is still marked as current.
                    if (!IOEx.FileExist(versionFile)) DbVersion.WriteNewestDbVersionToFile(versionFile);
                    return true;
                }
                TempFolderObj.TempFolderForUpgradeDatabaseObj tempFolderForUpgradeDatabaseObj = TempFolderObj.NewUpgradeDbTempFolderObj();

                // The upgrade runs on a copy, so a failure part way through leaves the files in
                // the mount folder unchanged.
                var catalogFolder = tempFolderForUpgradeDatabaseObj.CopyCatalogToTemp(mountFolder);

                try
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.INFORMATION, string.Format("Check the session database, the sqlite folder path is {0}, the temp folder path is {1}.",
                        mountFolder,
                        catalogFolder));
                    // Exceptions from this call skip the copy back and the version write, but the
                    // finally block still deletes the temporary folder.
                    bool isCopyToCurrent = UpgradeInTempFolder(catalogFolder, currentVersion, upgradeVersions, mountFolder);

                    if (isCopyToCurrent)//if upgrade is success, copy result to currentcatalogfolder.
                    {
                        //delete the connct cahce to release any lock on temp folder.
                        SQLiteConnection.ClearAllPools();
                        // Forcing a collection and waiting for finalizers releases file handles
                        // held by connection objects not yet finalized, so the copy back can
                        // overwrite the files.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        tempFolderForUpgradeDatabaseObj.CopyTempToCurrentCatalog(mountFolder);
                    }

                    // Reached only when the upgrade did not throw; it records the newest version
                    // so the next call finds no versions to apply.
                    DbVersion.WriteNewestDbVersionToFile(versionFile);
                }
                finally
                {
                    tempFolderForUpgradeDatabaseObj.DeleteTempFolder();
                    LogFactory.LogInstance.WriteLog(LogLevel.INFORMATION, string.Format("Check the session finished, delete the temp folder {0}.",
                        catalogFolder));
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the versions in ascending order; within each version, every .sqlite file the
        /// version accepts gets its own connection and transaction. Any failure rolls back that
        /// file, logs, and rethrows, which ends the whole upgrade.
        /// </summary>
        static bool UpgradeInTempFolder(string catalogFolder, DbVersion currentDbVersion, List<DbVersion> upgradeVersions, string rootFolder)
        {
            bool isCopyToCurrent = true;
            var files = IOEx.FindFiles(catalogFolder, "\\.sqlite$", false, false);

            foreach (var eachDbVersion in upgradeVersions)
            {
                try
                {
                    foreach (var eachFile in files)
                    {
                        //check whether database and current version match.

                        if (!eachDbVersion.IsNeedUpgrade(eachFile))
                            continue;

                        //upgrade this database
                        using (ContextForUpgrade context = new ContextForUpgrade(eachFile))
                        {
                            // fromVersion is always the version read from Version.log, even on
                            // later steps, so log lines show the starting version rather than the
                            // previous step.
                            var fromVersion = currentDbVersion;
                            DbVersion toVersion = null;
                            try
                            {
                                context.StartTransaction();
                                toVersion = eachDbVersion;
                                LogFactory.LogInstance.WriteLog(LogLevel.INFORMATION, string.Format("upgrade database [{2}]  version from {0} to {1} start.",
                                    fromVersion.DatabaseVersion.ToString(),
                                    toVersion.DatabaseVersion.ToString(),
                                    eachFile));

                                // Steps see the mount folder as their root, not the temporary
                                // catalog folder they are changing.
                                eachDbVersion.RootDataFolder = rootFolder;
                                eachDbVersion.Up(context);
                                context.CommitTransaction(false);
                                LogFactory.LogInstance.WriteLog(LogLevel.INFORMATION, string.Format("upgrade database [{2}] version from {0} to {1} end successfully.",
                                    fromVersion.DatabaseVersion.ToString(),
                                    toVersion.DatabaseVersion.ToString(),
                                    eachFile));
                                isCopyToCurrent = true;
                            }
                            catch (Exception e)
                            {
                                var message = string.Format("upgrade database version from {0} to {1} failed.", fromVersion.DatabaseVersion.ToString(),
                                    toVersion.DatabaseVersion.ToString());

                                Office365Exception.CatchOffice365Exception(e, message, RetryStatus.RetryImmediate);
                                isCopyToCurrent = false;
                                // The transaction is rolled back before the rethrow so the
                                // connection is not left with open work when the using block
                                // disposes it.
                                context.CommitTransaction(true);

                                throw;
                            }
                        }

                    }
                }
                finally
                {
                    // Each version is disposed after its pass over the files, whether that pass
                    // succeeded or threw.
                    eachDbVersion.Dispose();
                }
            }
            return isCopyToCurrent;
        }
        public int ExecuteDdl(string sql)
        {
            using (var command = new SQLiteCommand(sql, this.Connect))
            {
                return command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Returns the first column of the first row, or null both when there are no rows and when
        /// that value is DBNull.
        /// </summary>
        public object ExecuteSqlQueryReturnFirstOrNull(string sql)
        {
            using (var reader = ExecuteSqlQuery(sql))
            {
                if (reader.Read())
                {
                    if (reader[0] is DBNull) return null;
                    return reader[0];
                }
            }
            return null;
        }
        public SQLiteDataReader ExecuteSqlQuery(string sql)
        {
            using (var cmd = new SQLiteCommand(sql, Connect))
            {
                return cmd.ExecuteReader();
            }
        }
        /// <summary>
        /// The table name is passed as a parameter, not concatenated into the SQL; any matching row
        /// in sqlite_master means the table exists.
        /// </summary>
        public bool IsTableExist(string tableName)
        {
            string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName";

            using (var cmd = new SQLiteCommand(sql, Connect))
            {
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read() && !(reader[0] is DBNull);
                }
            }
        }

        #region upgrade



        /// <summary>
        /// The current version is returned through the out parameter so the caller can log it as
        /// the starting version for every step.
        /// </summary>
        private static List<DbVersion> GetUpgradeVersions(string versionFile, out DbVersion currentDbVersion)
        {
            currentDbVersion = DbVersion.GetDbVersionFromFile(versionFile);
            return DbVersion.GetNeedUpgradeVersions(currentDbVersion);
        }



        #endregion

        /// <summary>
        /// Closes and disposes the connection; it is opened in the constructor, so each instance
        /// must be disposed, as the using block in UpgradeInTempFolder does.
        /// </summary>
        public void Dispose()
        {
            if (this.Connect != null)
            {
                this.Connect.Close();
                this.Connect.Dispose();
            }
        }
    }
}
