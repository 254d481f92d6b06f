/*
 * Three catalog upgrade steps for the SQLite mailbox databases, each a DbVersion subclass with its
 * own version number. Each Up lists the catalog files through GetCatalogFiles, skips old-format
 * files, opens a ContextForUpgrade per file, and starts and ends its own transactions with
 * StartTransaction and CommitTransaction, so EnableTransaction returns false. The 258 step adds an
 * ItemStoreType column to every mailbox db and writes any recomputed folder unique-id strings back
 * to MailboxSync in the public db. The 302 step collects the highest item, folder and mailbox
 * unique ids and raises the public db's IncrementPid counters to them. The 389 step strips
 * mail-address prefixes from root folder ids and from folder ids in public folder mailbox dbs.
 */
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.SqLite;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade
{
    /// <summary>
    /// Upgrade step that adds an item store type column to each mailbox db and resyncs the folder
    /// unique-id string that the public db keeps per mailbox.
    /// </summary>
    public class DbVersion7_0_4455_258 : DbVersion
    {
        public static readonly Version VersionNumber = new Version(7, 0, 4455, 258);
        public static readonly string Description = "For performance improving, add item type for not decoding base64.";

        public string DbFolderName;
        /// <summary>
        /// Built with a leading backslash; Up trims it before Path.Combine, because a rooted second
        /// argument would make Combine drop CatalogFolder.
        /// </summary>
        private string publicMailboxDbFileName;
        public const string ItemStoreTypeColumn = "ItemStoreType";
        /// <summary>
        /// Maps mailbox id to its newly built folder unique-id string; reset at the start of Up,
        /// filled by ModifyMailboxFolderUniqueId and written to MailboxSync at the end of Up.
        /// </summary>
        private Dictionary<string, string> _changedMailbox;

        public DbVersion7_0_4455_258() : base(VersionNumber, Description) {
            publicMailboxDbFileName = string.Format("\\{0}{1}", CatalogContextPool.MailboxIdForDbPublic, CatalogContextPool.DbSuffix);
        }

        /// <summary>
        /// Returns a fresh instance, so no state from an earlier run carries over.
        /// </summary>
        public override DbVersion Clone() {
            return new DbVersion7_0_4455_258();
        }

        /// <summary>
        /// Reads all stored folder id strings first, then visits each mailbox db, then writes the
        /// changed strings in one transaction on the public db; the public db is opened for writing
        /// only if at least one mailbox changed.
        /// </summary>
        public override bool Up() {
            var dbFileNames = GetCatalogFiles();

            string publicFilePath = Path.Combine(CatalogFolder, publicMailboxDbFileName.TrimStart('\\'));

            // uniqueId for folder, format: id1 + separator + id2 + separator + ...
            var mailboxId2FolderUniqueIds = new Dictionary<string, string>(dbFileNames.Count());
            // changed mailbox id, from folder unique ids and file which has changed
            _changedMailbox = new Dictionary<string, string>(dbFileNames.Count());

            // Loads every MailboxSync row up front so each mailbox db can be compared without
            // reopening the public db; Add throws if two rows share an Id.
            using (var context = ContextForUpgrade.CreateContext(publicFilePath)) {
                using (var reader = context.ExecuteSqlQuery("select Id,AllFolderUniqueIds from MailboxSync")) {
                    while (reader.Read()) {
                        var mailboxId = reader["Id"].ToString();
                        var folderUniqueIds = reader["AllFolderUniqueIds"].ToString();

                        mailboxId2FolderUniqueIds.Add(mailboxId, folderUniqueIds);
                    }
                }
            }

            foreach (var dbFileName in dbFileNames) {
                // Old-format and public db files have no per-mailbox folder and item tables, so
                // only mailbox dbs get the column and the id check.
                if (IsOldDbFile(dbFileName) || IsPublicDbFile(dbFileName)) {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, $"upgrade database [{DatabaseVersion}] version for {dbFileName} skip: not mailbox db.");
                    continue;
                }

                // Called before the context for this file is opened and changed.
                AddCopyFiles(dbFileName);

                // The column is added before the folder ids are read; the two steps touch
                // different tables and do not depend on each other.
                using (var context = ContextForUpgrade.CreateContext(dbFileName)) {
                    // add column
                    AddColumnItemStorageType(context);

                    // change unique id(folder id)
                    ModifyMailboxFolderUniqueId(context, mailboxId2FolderUniqueIds);
                }
            }

            // When no mailbox's folder ids changed, the public db is left untouched and Up still
            // returns true at the end.
            if (_changedMailbox.Count > 0) {
                // add copy file
                using (var context = ContextForUpgrade.CreateContext(publicFilePath)) {
                    AddCopyFiles(publicFilePath);

                    // All mailbox rows are updated in one transaction, so a failure leaves none of
                    // them changed.
                    context.StartTransaction();
                    try {
                        string sql = @"Update `MailboxSync` set AllFolderUniqueIds=@AllFolderUniqueIds where Id=@Id";
                        // One parameterized command is reused for every changed mailbox, with only
                        // the parameter values swapped on each pass.
                        using (var command = context.NewCommand(sql)) {
                            command.Parameters.Add("@AllFolderUniqueIds", DbType.String);
                            command.Parameters.Add("@Id", DbType.String);

                            int result = 0;
                            foreach (var changedMailbox in _changedMailbox) {
                                command.Parameters["@AllFolderUniqueIds"].Value = changedMailbox.Value;
                                command.Parameters["@Id"].Value = changedMailbox.Key;

                                result += command.ExecuteNonQuery();
                            }
                        }

                        context.CommitTransaction(false);

                        return true;
                    } catch (Exception exception) {
                        // On failure CommitTransaction is called with true instead of false, and
                        // the exception is rethrown to the caller.
                        context.CommitTransaction(true);
                        throw;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false because Up opens several contexts and runs its own transactions on each.
        /// </summary>
        public override bool EnableTransaction() {
            return false;
        }

        /// <summary>
        /// Derives the mailbox id from the db file name, rebuilds that mailbox's folder unique-id
        /// string from its FolderSync rows and records it when it differs from the stored one.
        /// Mailboxes with no MailboxSync row are skipped.
        /// </summary>
        private void ModifyMailboxFolderUniqueId(ContextForUpgrade contextForUpgrade, Dictionary<string, string> mailboxId2FolderUniqueIds) {
            // query unique id
            string mailboxId = CatalogContext.GetMailboxIdByDbFileName(contextForUpgrade.DbFileName);

            string uniqueIdSequenced;
            if (mailboxId2FolderUniqueIds.TryGetValue(mailboxId, out uniqueIdSequenced)) {
                var uniqueIds = new List<long>();

                using (var reader = contextForUpgrade.ExecuteSqlQuery("select UniqueId from FolderSync")) {
                    while (reader.Read()) {
                        uniqueIds.Add(Convert.ToInt64(reader["UniqueId"]));
                    }
                }

                // GetFolderUniqueIds turns the list of ids into one string; it is compared to the
                // stored value as an exact string, so any difference in content or layout counts
                // as a change.
                string newUniqueIdSequenced = uniqueIds.GetFolderUniqueIds();

                if (newUniqueIdSequenced != uniqueIdSequenced) {
                    // Add throws if two mailbox db files map to the same mailbox id.
                    _changedMailbox.Add(mailboxId, newUniqueIdSequenced);
                }
            }
        }

        /// <summary>
        /// Adds the ItemStoreType int column to the mail item table unless it already exists, so
        /// the step can run again on a db that already has it.
        /// </summary>
        private void AddColumnItemStorageType(ContextForUpgrade context) {
            // check column exist

            var reader = context.ExecuteSqlQuery($"PRAGMA table_info({ExchangeTableInformation.MailItemTableName})");

            while (reader.Read()) {
                if (reader[1].ToString() == ItemStoreTypeColumn) {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, $"upgrade database [{DatabaseVersion}] version to {context.DbFileName} skip: column exist.");
                    return;
                }
            }

            // The default 0 gives every existing row a value without rewriting any rows.
            context.ExecuteDdl($"alter table {ExchangeTableInformation.MailItemTableName} add {ItemStoreTypeColumn} int default 0");
        }

        /// <summary>
        /// Returns false: this step has no downgrade.
        /// </summary>
        public override bool Down(ContextForUpgrade context) {
            return false;
        }
    }

    /// <summary>
    /// Upgrade step that makes sure the incremental id counters stored in the public db are at
    /// least as high as the largest unique id actually in use.
    /// </summary>
    public class DbVersion7_0_4455_302 : DbVersion
    {
        public static readonly Version VersionNumber = new Version(7, 0, 4455, 302);
        public static readonly string Description = "Check whether db incremental id is right.";
        private string publicMailboxDbFileName;
        /// <summary>
        /// Running maxima across all visited files; they start at 0 in each new instance and only
        /// grow.
        /// </summary>
        private long MaxFolderId;
        private long MaxItemId;
        private long MaxMailboxId;
        public DbVersion7_0_4455_302() : base(VersionNumber, Description)
        {
            publicMailboxDbFileName = string.Format("\\{0}{1}", CatalogContextPool.MailboxIdForDbPublic, CatalogContextPool.DbSuffix);
        }

        public override DbVersion Clone()
        {
            return new DbVersion7_0_4455_302();
        }
        public override bool EnableTransaction()
        {
            return false;
        }

        /// <summary>
        /// First scans every mailbox db for its highest item and folder ids, then checks the public
        /// db, where the mailbox maximum is read and the counters are compared. The result is false
        /// when every counter was already high enough.
        /// </summary>
        public override bool Up()
        {
            var dbFileNames = GetCatalogFiles();

            string publicFilePath = Path.Combine(CatalogFolder, publicMailboxDbFileName.TrimStart('\\'));

            foreach (var dbFileName in dbFileNames)
            {
                if (IsOldDbFile(dbFileName) || IsPublicDbFile(dbFileName))
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, $"upgrade database [{DatabaseVersion}] version for {dbFileName} skip: not mailbox db.");
                    continue;
                }

                using (var context = ContextForUpgrade.CreateContext(dbFileName))
                {
                    QueryMaxId(context, TableType.Item);
                    QueryMaxId(context, TableType.Folder);
                }
            }
            using (var context = ContextForUpgrade.CreateContext(publicFilePath))
            {
                var result = CheckPublicDbUniqueId(context);
                if (result)
                {
                    // AddCopyFiles runs here only when CheckPublicDbUniqueId returned true after
                    // writing the counters.
                    AddCopyFiles(publicFilePath);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads max(uniqueid) from the chosen table and keeps the higher of it and the running
        /// field. For example, item maxima of 40 and 25 in two files leave MaxItemId at 40.
        /// </summary>
        private void QueryMaxId(ContextForUpgrade context,TableType tableType)
        {
            string sql;
            switch(tableType)
            {
                case TableType.Item:
                    sql = "select max(uniqueid) as maxid from itemsync ";
                    break;
                case TableType.Folder:
                    sql = "select max(uniqueid) as maxid from foldersync ";
                    break;
                case TableType.Mailbox:
                    sql = "select max(uniqueid) as maxid from mailboxsync ";
                    break;
                default:
                    throw new Exception($"Not support the table type :{tableType}.");
            }
            var reader = context.ExecuteSqlQuery(sql);
            reader.Read();
            // On an empty table max() returns one row holding NULL, which shows up as DBNull; the
            // field is then left as it is.
            if( !(reader[0] is DBNull) && reader[0]!=null)
            {
                long maxId = Convert.ToInt64(reader[0]);
                switch (tableType)
                {
                    case TableType.Item:
                        {
                            if(MaxItemId < maxId)
                            {
                                MaxItemId = maxId;
                            }
                        }
                        break;
                    case TableType.Folder:
                        {
                            if (MaxFolderId < maxId)
                            {
                                MaxFolderId = maxId;
                            }
                        }
                        break;
                    case TableType.Mailbox:
                        {
                            if (MaxMailboxId < maxId)
                            {
                                MaxMailboxId = maxId;
                            }
                        }
                        break;
                    default:
                        throw new Exception($"Not support the table type :{tableType}.");
                }
            }
        }
        /// <summary>
        /// Compares the public db's IncrementPid counters for the mailbox, folder and item tables
        /// with the observed maxima and writes the JSON back when any counter is raised or added.
        /// Returns true when it wrote, false when nothing changed.
        /// </summary>
        private bool CheckPublicDbUniqueId(ContextForUpgrade context)
        {
            // query max id from mailboxsync table;
            var mailboxSql = "select max(uniqueid) as maxid from mailboxsync ";
            using (var command = context.NewCommand(mailboxSql))
            {
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    if (!(reader[0] is DBNull) && reader[0] != null)
                    {
                        long maxMailboxId = Convert.ToInt64(reader[0]);
                        if (MaxMailboxId < maxMailboxId)
                        {
                            MaxMailboxId = maxMailboxId;
                        }
                    }
                }
            }
           //query data from increment id table
            var sql = "select * from IncrementPid";
            // Each IncrementPid row holds one db name and a JSON list of per-table counters.
            var datas = new List<IncrementPidModel>(2);
            using (var reader = context.ExecuteSqlQuery(sql))
            {
                while (reader.Read())
                {
                    var incrementPidModel = new IncrementPidModel();
                    incrementPidModel.DbName = reader["DbName"].ToString();
                    incrementPidModel.DbIncrementStringValue = reader["DbIncrementStringValue"].ToString();
                    datas.Add(incrementPidModel);
                }
            }
            //convert data;
            var convertDatas = new Dictionary<string, Dictionary<string, TableIncrementPid>>();
            foreach (var data in datas)
            {
                // Deserializes each row's JSON list and keys it by TableName for lookup below.
                var datasCollections = CollectionUtil.Dic_ConvertToDictionary(JsonConvert.DeserializeObject<List<TableIncrementPid>>(data.DbIncrementStringValue), m => m.TableName, null, null);
                // Add throws if two IncrementPid rows share a DbName.
                convertDatas.Add(data.DbName, datasCollections);
            }
            //query public db data
            bool isNewPublicDbRecord = !convertDatas.ContainsKey(ExchangeTableInformation.DbName);
            if (isNewPublicDbRecord)
            {
                convertDatas.Add(ExchangeTableInformation.DbName, new Dictionary<string, TableIncrementPid>(3));
            }

            bool isNewPublicDbData = false;

            // The same rule applies to the mailbox, folder and item counters: an existing counter
            // is raised only when it is lower, and a missing counter is created. For example, a
            // stored 100 with an observed 120 becomes 120 and is flagged, while a stored 150 is
            // kept.
            if (convertDatas[ExchangeTableInformation.DbName].TryGetValue(ExchangeTableInformation.MailboxTableName, out var mailboxIncreamental))
            {
                mailboxIncreamental = convertDatas[ExchangeTableInformation.DbName][ExchangeTableInformation.MailboxTableName];
                if (mailboxIncreamental.Id < MaxMailboxId)
                {
                    LogFactory.LogInstance.WriteInfo($"Upgrade db {publicMailboxDbFileName} to 4455.302. mailbox id from {mailboxIncreamental.Id} to {MaxMailboxId}.");
                    mailboxIncreamental.Id = MaxMailboxId;
                    isNewPublicDbData = true;
                }
            }
            else
            {
                // A missing entry is created with the higher of its initial Id and the observed
                // maximum, and always marks the data as changed.
                mailboxIncreamental = new TableIncrementPid(ExchangeTableInformation.MailboxTableName);
                mailboxIncreamental.Id = Math.Max(mailboxIncreamental.Id, MaxMailboxId);
                convertDatas[ExchangeTableInformation.DbName].Add(ExchangeTableInformation.MailboxTableName, mailboxIncreamental);
                isNewPublicDbData = true;
            }

            if (convertDatas[ExchangeTableInformation.DbName].TryGetValue(ExchangeTableInformation.FolderTableName, out var folderIncreamental))
            {
                folderIncreamental = convertDatas[ExchangeTableInformation.DbName][ExchangeTableInformation.FolderTableName];
                if (folderIncreamental.Id < MaxFolderId)
                {
                    LogFactory.LogInstance.WriteInfo($"Upgrade db {publicMailboxDbFileName} to 4455.302. folder id from {folderIncreamental.Id} to {MaxFolderId}.");
                    folderIncreamental.Id = MaxFolderId;
                    isNewPublicDbData = true;
                }
            }
            else
            {
                folderIncreamental = new TableIncrementPid(ExchangeTableInformation.FolderTableName);
                folderIncreamental.Id = Math.Max(folderIncreamental.Id, MaxFolderId);
                convertDatas[ExchangeTableInformation.DbName].Add(ExchangeTableInformation.FolderTableName, folderIncreamental);
                isNewPublicDbData = true;
            }

            if (convertDatas[ExchangeTableInformation.DbName].TryGetValue(ExchangeTableInformation.MailItemTableName, out var itemIncreamental))
            {
                itemIncreamental = convertDatas[ExchangeTableInformation.DbName][ExchangeTableInformation.MailItemTableName];
                if (itemIncreamental.Id < MaxItemId)
                {
                    LogFactory.LogInstance.WriteInfo($"Upgrade db {publicMailboxDbFileName} to 4455.302. item id from {itemIncreamental.Id} to {MaxItemId}.");
                    itemIncreamental.Id = MaxItemId;
                    isNewPublicDbData = true;
                }
            }
            else
            {
                itemIncreamental = new TableIncrementPid(ExchangeTableInformation.MailItemTableName);
                itemIncreamental.Id = Math.Max(itemIncreamental.Id, MaxItemId);
                convertDatas[ExchangeTableInformation.DbName].Add(ExchangeTableInformation.MailItemTableName, itemIncreamental);
                isNewPublicDbData = true;
            }

            // Only the public db's entry is serialized and written; rows for other db names are
            // read but left as they are.
            if (isNewPublicDbData)
            {
                var newData = new List<IncrementPidModel>();

                // All counters for the public db are serialized, including those that were not
                // changed, because the whole JSON string replaces the stored one.
                var newPublicData = convertDatas[ExchangeTableInformation.DbName].Values.ToList();
                var newPublicModel = new IncrementPidModel() { DbName = ExchangeTableInformation.DbName, DbIncrementStringValue = JsonConvert.SerializeObject(newPublicData) };
                newData.Add(newPublicModel);

                string incrementPidSql = string.Empty;
                // Insert when the public db had no IncrementPid row, otherwise update the existing
                // row by DbName.
                if (isNewPublicDbRecord)
                {
                    incrementPidSql = $"insert into IncrementPid(`DbName`,`DbIncrementStringValue`) values(@DbName,@DbIncrementStringValue)";
                }
                else
                {
                    incrementPidSql = $"update IncrementPid set `DbIncrementStringValue` = @DbIncrementStringValue where DbName=@DbName";
                }

                // The write runs in its own transaction; on failure CommitTransaction gets true
                // and the exception propagates out of Up.
                context.StartTransaction();
                try
                {
                    using (var command = context.NewCommand(incrementPidSql))
                    {
                        command.Parameters.Add("@DbName", DbType.String);
                        command.Parameters.Add("@DbIncrementStringValue", DbType.String);
                        foreach (var data in newData)
                        {
                            command.Parameters["@DbName"].Value = data.DbName;
                            command.Parameters["@DbIncrementStringValue"].Value = data.DbIncrementStringValue;
                            command.ExecuteNonQuery();
                        }
                    }
                    context.CommitTransaction(false);
                    if (isNewPublicDbRecord)
                    {
                        LogFactory.LogInstance.WriteInfo($"Upgrade db {publicMailboxDbFileName} to 4455.302. new record.");
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo($"Upgrade db {publicMailboxDbFileName} to 4455.302. update record.");
                    }
                    return true;
                }
                catch (Exception exception)
                {
                    context.CommitTransaction(true);
                    throw;
                }
            }
            else
            {
                LogFactory.LogInstance.WriteInfo($"Upgrade db {publicMailboxDbFileName} to 4455.302. all id is right.");
                // Returning false here makes Up skip AddCopyFiles and report that nothing was
                // done.
                return false;
            }
        }
        /// <summary>
        /// Selects which table QueryMaxId reads and which running maximum it updates.
        /// </summary>
        enum TableType
        {
            Item =0,
            Folder,
            Mailbox
        }
    }

    /// <summary>
    /// Upgrade step that removes the mail address prefix from folder ids of public folder
    /// mailboxes, both in the public db and in those mailboxes' own dbs.
    /// </summary>
    public class DbVersion7_0_4455_389 : DbVersion
    {
        public static readonly Version VersionNumber = new Version(7, 0, 4455, 389);
        public static readonly string Description = "Remove public folder mailbox prefix in folder id.";
        private string publicMailboxDbFileName;
        public DbVersion7_0_4455_389() : base(VersionNumber, Description)
        {
            publicMailboxDbFileName = string.Format("\\{0}{1}", CatalogContextPool.MailboxIdForDbPublic, CatalogContextPool.DbSuffix);
        }

        public override DbVersion Clone()
        {
            return new DbVersion7_0_4455_389();
        }

        public override bool EnableTransaction()
        {
            return false;
        }

        /// <summary>
        /// Finds the public folder mailboxes, strips prefixes in the public db, then rewrites
        /// folder and item ids in each matching mailbox db. Returns false, with nothing changed,
        /// when no public folder mailbox is found.
        /// </summary>
        public override bool Up()
        {
            var dbFileNames = GetCatalogFiles();

            string publicFilePath = Path.Combine(CatalogFolder, publicMailboxDbFileName.TrimStart('\\'));

            var publicMailboxIds = new HashSet<string>();

            // find public folder mailboxes
            using (var context = ContextForUpgrade.CreateContext(publicFilePath))
            {
                using (var reader = context.ExecuteSqlQuery("select MailAddress, Id, RootFolderId,OtherProperties from MailboxSync"))
                {
                    while (reader.Read())
                    {
                        string rootFolderId = reader["RootFolderId"].ToString();
                        string mailAddress = reader["MailAddress"].ToString();

                        // A mailbox counts as a public folder mailbox when its OtherProperties
                        // mark it as one, or when its root folder id contains its mail address,
                        // ignoring case.
                        if(reader["OtherProperties"].ToString().IsPublicFolder() || rootFolderId.IndexOf(mailAddress, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string id = reader["Id"].ToString();
                            publicMailboxIds.Add(id);
                        }
                    }
                }
            }

            // Nothing to rewrite, so the public db is not opened for writing.
            if (publicMailboxIds.Count == 0)
            {
                LogFactory.LogInstance.WriteInfo("No public folder mailbox.");
                return false;
            }

            // change folder root id
            using (var context = ContextForUpgrade.CreateContext(publicFilePath))
            {
                AddCopyFiles(publicFilePath);

                string publicMailboxFileName = Path.GetFileName(publicFilePath);
                LogFactory.LogInstance.WriteInfo($"Will change mailbox table root folder id in file {publicMailboxFileName}.");

                // remove public mailbox prefix not only for db of public mailbox
                string publicFolderRemoveMailPrefixSql = $"update mailboxsync set rootfolderid = replace(RootFolderId, MailAddress, '')";

                context.StartTransaction();
                try
                {
                    context.ExecuteDdl(publicFolderRemoveMailPrefixSql);
                    context.CommitTransaction(false);
                }
                catch (Exception exception)
                {
                    // A failure passes true to CommitTransaction and rethrows, which stops the
                    // step before any mailbox db is changed.
                    context.CommitTransaction(true);
                    throw;
                }
            }

            // change folder ids in the dbs of public folder mailboxes
            foreach (var dbFileName in dbFileNames)
            {
                if (IsOldDbFile(dbFileName))
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, $"upgrade database [{DatabaseVersion}] version to {dbFileName} skip: not mailbox db.");
                    continue;
                }
                // The public db was already handled above, so it is skipped here without a log
                // entry.
                if (IsPublicDbFile(dbFileName))
                {
                    continue;
                }

                // The id from the file name is matched against the MailboxSync Ids collected
                // above.
                var mailboxId = CatalogContext.GetMailboxIdByDbFileName(dbFileName);

                if (publicMailboxIds.Contains(mailboxId))
                {
                    AddCopyFiles(dbFileName);

                    string publicMailboxFileName = Path.GetFileName(dbFileName);
                    LogFactory.LogInstance.WriteInfo($"Will change folder/item table folder id and parent folder id in file {publicMailboxFileName}.");

                    using (var context = ContextForUpgrade.CreateContext(dbFileName))
                    {
                        // remove public mailbox prefix in folder and item tables
                        string publicFolderRemoveMailPrefixSql = $"update foldersync set FolderId = replace(FolderId, MailboxAddress, ''), ParentFolderId = replace(ParentFolderId, MailboxAddress, '') ";

                        string publicFolderItemRemoveMailPrefixSql = $"update itemsync set ParentFolderId = replace(ParentFolderId, MailboxAddress, '')";

                        // Both updates share one transaction, so folder ids and item parent ids
                        // change together or not at all.
                        context.StartTransaction();
                        try
                        {
                            context.ExecuteDdl(publicFolderRemoveMailPrefixSql);
                            context.ExecuteDdl(publicFolderItemRemoveMailPrefixSql);
                            context.CommitTransaction(false);
                        }
                        catch (Exception exception)
                        {
                            context.CommitTransaction(true);
                            throw;
                        }
                    }
                }
            }

            // Returns true once the public db was updated, even if no mailbox db file matched a
            // public folder mailbox.
            return true;
        }
    }
}
