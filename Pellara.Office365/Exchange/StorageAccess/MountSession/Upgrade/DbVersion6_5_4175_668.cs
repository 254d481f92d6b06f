/*
 * Splits an old single catalog SQLite database into one database file per mailbox plus a shared
 * public database, CatalogEx.sqlite. Up does nothing if the public file already exists. Otherwise
 * it builds parameterized insert statements for the three tables and looks for an old catalog
 * file. For the first old file found, it loads every mailbox row into memory and runs
 * UpgradeEachMailbox for each mailbox, which copies that mailbox's folders and items into
 * "<Id>.sqlite". It then runs UpgradePublicDb, which writes the mailbox rows and an increment-seed
 * record into the public file. Folder unique ids collected in _mailboxFolderUniqueIds during the
 * mailbox pass are read by the public pass, so every mailbox must be upgraded first. Each target
 * file is filled in its own transaction. If an exception escapes Up, the public file is deleted
 * and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade
{
    /// <summary>
    /// Upgrade step with no-op Down; Up both decides whether work is needed and does it.
    /// </summary>
    class DbVersion6_5_4175_668 : DbVersion
    {
        public static readonly Version VersionNumber = new Version(6, 5, 4175, 668);
        public static readonly string Description = "For performance improving, split db and add some table.";

        private static readonly string ParamterPrefix = "@";
        /// <summary>
        /// Column name and DbType for each MailboxSync insert parameter; key order fixes both the
        /// column list and the parameter list. AllFolderUniqueIds is not read from the old table;
        /// UpgradePublicDb adds it to each mailbox dictionary before the insert. Every other key
        /// must exist as a column in the old MailboxSync, or the dictionary lookup throws.
        /// </summary>
        private static readonly Dictionary<string, DbType> _mailboxFieldNames = new Dictionary<string, DbType>
        {
            {"UniqueId", DbType.Int64},
            {"FolderTree", DbType.String},
            {"DisplayName", DbType.String},
            {"Id", DbType.String},
            {"MailAddress", DbType.String},
            {"Name", DbType.String},
            {"RootFolderId", DbType.String},
            {"SyncStatus", DbType.String},
            {"OtherProperties", DbType.String},
            {"TotalItemCount", DbType.Int32},
            {"MailboxSize", DbType.Int64},
            {"AllFolderUniqueIds", DbType.String},
        };
        /// <summary>
        /// FolderSync insert fields, read from the old reader by name; a name missing from the old
        /// table makes the reader indexer throw.
        /// </summary>
        private static readonly Dictionary<string, DbType> _folderFieldNames = new Dictionary<string, DbType>
        {
            { "UniqueId", DbType.Int64 },
            { "ChildItemCount", DbType.Int32 },
            { "DisplayName", DbType.String },
            { "FolderId", DbType.String },
            { "FolderType", DbType.String },
            { "Location", DbType.String },
            { "MailboxAddress", DbType.String },
            { "ParentFolderId", DbType.String },
            { "ChildFolderCount", DbType.Int32 },
            { "SyncStatus", DbType.String },
            { "ChangeKey", DbType.String },
            { "MailboxId", DbType.String },
            { "OtherProperties", DbType.String },
            { "WellknowName", DbType.String },
            { "TempColumn1", DbType.String },
            { "TempColumn2", DbType.String },
        };
        /// <summary>
        /// ItemSync insert fields, read by name from the old ItemSync rows in the same way as the
        /// folder fields.
        /// </summary>
        private static readonly Dictionary<string, DbType> _itemFieldNames = new Dictionary<string, DbType>
        {
            { "ItemId", DbType.String },
            { "UniqueId", DbType.Int64 },
            { "CreateTime", DbType.DateTime },
            { "DisplayName", DbType.String },
            { "ItemClass", DbType.String },
            { "Location", DbType.String },
            { "ParentFolderId", DbType.String }, 
            { "Size", DbType.Int32 },
            { "ActualSize", DbType.Int32 },
            { "SyncStatus", DbType.String },
            { "ChangeKey", DbType.String },
            { "OtherProperties", DbType.String },
            { "IsRead", DbType.Boolean },
            { "MailboxAddress", DbType.String },
            { "HasAttachment", DbType.Boolean },
            { "Sender", DbType.String },
            { "Receiver", DbType.String },
            { "SendTime", DbType.DateTime },
            { "ReceiveTime", DbType.DateTime },
            { "Important", DbType.Byte },
            { "ShowColumn1", DbType.String },
            { "ShowColumn2", DbType.String },
            { "ShowColumn3", DbType.String },
            { "ShowColumn4", DbType.String },
            { "ShowColumn5", DbType.String },
            { "ShowColumn6", DbType.String },
            { "ShowColumn7", DbType.String },
            { "ShowColumn8", DbType.String }
        };

        /// <summary>
        /// Name of the public database in CatalogFolder. If this file exists, Up treats the upgrade
        /// as done.
        /// </summary>
        private const string _publicDbName = "CatalogEx.sqlite";
        private const string _suffix = ".sqlite";

        private Dictionary<string, string> _mailboxP2filedname;
        private string _mailboxInsertSql;
        private Dictionary<string, string> _mailboxFieldName2Parameter;
        private Dictionary<string, string> _folderP2filedname;
        private string _folderInsertSql;
        private Dictionary<string, string> _folderFieldName2Parameter;
        private Dictionary<string, string> _itemP2filedname;
        private string _itemInsertSql;
        private Dictionary<string, string> _itemFieldName2Parameter;

        /// <summary>
        /// Maps mailbox Id to the UniqueIds of its copied folders. It gets one entry per upgraded
        /// mailbox, and Add throws if two mailbox rows share an Id.
        /// </summary>
        private Dictionary<string, List<long>> _mailboxFolderUniqueIds = new Dictionary<string, List<long>>();

        private const string CatalogFileName = "Catalog.sqlite";

        public DbVersion6_5_4175_668() : base(VersionNumber, Description)
        {
        }

        /// <summary>
        /// The clone starts with empty maps and no built SQL, so it does not share state with this
        /// instance.
        /// </summary>
        public override DbVersion Clone()
        {
            return new DbVersion6_5_4175_668();
        }

        /// <summary>
        /// The folder argument is ignored; Up makes the real decision by checking for the public
        /// file.
        /// </summary>
        public override bool IsNeedUpgrade(string grtFolder)
        {
            return true;
        }

        public override bool Up()
        {
            var publicDb = GetPublicDbFileName();
            // Returns false without touching anything when the public database already exists.
            if (IOEx.FileExist(publicDb, false))
            {
                return false;
            }
            var dbs = GetCatalogFiles();
            // The insert SQL and the parameter-to-column maps must be built before any mailbox is
            // copied, because both copy passes read them.
            _folderInsertSql = GetInsertSql("FolderSync", _folderFieldNames, out _folderP2filedname, out _folderFieldName2Parameter);
            _itemInsertSql = GetInsertSql("ItemSync", _itemFieldNames, out _itemP2filedname, out _itemFieldName2Parameter);
            _mailboxInsertSql = GetInsertSql("MailboxSync", _mailboxFieldNames, out _mailboxP2filedname, out _mailboxFieldName2Parameter);
            // copy the oldone to many mailbox db and create public db
            // most time no oldone file, skip the below steps
            foreach (var dbfile in dbs)
            {
                // skip the new db file
                if (IsOldDbFile(dbfile))
                {
                    using (var context = ContextForUpgrade.CreateContext(dbfile))
                    {
                        try
                        {
                            // Rows are copied into dictionaries, with NULL stored as null. The
                            // reader is disposed before the per-mailbox readers open on the same
                            // context, and UpgradePublicDb later reuses the same rows.
                            var mailboxes = new List<Dictionary<string, object>>();
                            // read all mailbox rows into memory
                            using (var reader = ReadAllMailboxes(context))
                            {
                                while (reader.Read())
                                {
                                    var mailbox = new Dictionary<string, object>(reader.FieldCount);
                                    for (int index = 0; index < reader.FieldCount; index++)
                                    {
                                        mailbox.Add(reader.GetName(index), reader.IsDBNull(index) ? null : reader.GetValue(index));
                                    }
                                    mailboxes.Add(mailbox);
                                }
                            }
                            foreach (var mailbox in mailboxes)
                            {
                                UpgradeEachMailbox(context, mailbox);
                            }
                            UpgradePublicDb(context, mailboxes);
                            // Returns after the first old file is processed, so any later old
                            // files in dbs are not visited.
                            return true;
                        }
                        catch (Exception)
                        {
                            // Only the public file is removed here, so the next run's existence
                            // check does not see a partial upgrade as finished. Per-mailbox files
                            // already written are left in place.
                            if(IOEx.FileExist(publicDb, false))
                            {
                                IOEx.FileDelete(publicDb, false);
                            }
                            throw;
                        }
                    }
                }
            }
            // No old catalog file was found, so nothing was upgraded.
            return false;
        }

        private void SetMailboxFolderInformations(string mailboxId, List<long> folderIds)
        {
            // Serializes writes to the shared map; within Up the mailboxes are processed one after
            // another.
            lock (_mailboxFolderUniqueIds)
            {
                _mailboxFolderUniqueIds.Add(mailboxId, folderIds);
            }
        }

        /// <summary>
        /// Writes into the public database the mailbox rows read from the old file, plus one
        /// IncrementPid row seeded from the old maximum unique ids.
        /// </summary>
        private void UpgradePublicDb(ContextForUpgrade context, List<Dictionary<string, object>> mailboxes)
        {
            var publicDb = GetPublicDbFileName();
            var publicDbName = Path.GetFileName(publicDb);
            LogFactory.LogInstance.WriteInfo(string.Format("Will create mailbox/incrementalpid table in file {0}.", publicDbName));
            using (var publicDbContext = ContextForUpgrade.CreateContext(publicDb))
            {
                AddCopyFiles(publicDb);
                CreatePublicDbTables(publicDbContext);
                LogFactory.LogInstance.WriteInfo(string.Format("Create mailbox/incrementalpid table completed in file {0}.", publicDbName));

                foreach (var mailbox in mailboxes)
                {
                    var mailboxId = mailbox["Id"].ToString();
                    // The indexer throws KeyNotFoundException for a mailbox that
                    // UpgradeEachMailbox did not record. The collected id list is converted to the
                    // value stored in the AllFolderUniqueIds column.
                    var folderSyncUniqueIds = MailboxDataSyncExtension.GetFolderUniqueIds(_mailboxFolderUniqueIds[mailboxId]);
                    mailbox["AllFolderUniqueIds"] = folderSyncUniqueIds;
                }
                publicDbContext.StartTransaction();
                try
                {
                    // insert to mailbox
                    var result = 0;
                    // One command is reused for all rows; each parameter value is looked up
                    // through its column name, e.g. "@MailAddress" takes mailbox["MailAddress"].
                    using (var command = publicDbContext.NewCommand(_mailboxInsertSql))
                    {
                        AddCommandParameter(command, _mailboxFieldNames);
                        foreach (var mailbox in mailboxes)
                        {
                            foreach (DbParameter parameter in command.Parameters)
                            {
                                parameter.Value = mailbox[_mailboxP2filedname[parameter.ParameterName]];
                            }
                            // result sums the affected-row counts, so it should equal the number
                            // of mailboxes inserted.
                            result += command.ExecuteNonQuery();
                        }
                        LogFactory.LogInstance.WriteInfo(string.Format("Insert {0} data to mailbox table completed in file {1}.", result, publicDbName));
                    }
                    // insert incremental unique id
                    var incremental = GetIncrementalUniqueId(context);
                    var insertincremental = string.Format("insert into IncrementPid(`DbName`,`DbIncrementStringValue`) values('{0}','{1}')",
                        incremental.DbName, incremental.DbIncrementStringValue);
                    result = publicDbContext.ExecuteDdl(insertincremental);
                    // false is passed on the success path; the failure path below passes true.
                    publicDbContext.CommitTransaction(false);
                    LogFactory.LogInstance.WriteInfo(string.Format("Insert {0} data to incremental table completed in file {1}.", result, publicDbName));
                }
                catch (Exception)
                {
                    // The transaction is closed with true and the exception is rethrown, which
                    // makes Up delete the public file.
                    publicDbContext.CommitTransaction(true);
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates "&lt;Id&gt;.sqlite" for one mailbox and copies into it the mailbox's FolderSync
        /// rows, matched by MailboxId, and its ItemSync rows, matched by MailAddress. The folder
        /// UniqueIds are recorded for the public pass.
        /// </summary>
        private void UpgradeEachMailbox(ContextForUpgrade context, Dictionary<string, object> mailbox)
        {
            var mailboxId = mailbox["Id"].ToString();
            // For example, Id "abc" gives "abc.sqlite" in CatalogFolder; the Id is used as the
            // file name as it is.
            var mailboxFilePath = GetMailboxNewDbPath(mailboxId);
            var mailboxFileName = Path.GetFileName(mailboxFilePath);
            AddCopyFiles(mailboxFilePath);
            var folderUniqueIds = new List<long>();
            LogFactory.LogInstance.WriteInfo(string.Format("Will create table in file {0}.", mailboxFileName));
            using (var mailboxContext = ContextForUpgrade.CreateContext(mailboxFilePath))
            {
                // The tables are created before the transaction starts; only the inserts are
                // inside it.
                CreateMailboxDb(mailboxContext);
                LogFactory.LogInstance.WriteInfo(string.Format("Create table in file {0} completed.", mailboxFileName));
                mailboxContext.StartTransaction();
                try
                {
                    // insert to folders
                    var result = 0;
                    using (var reader = ReadAllFolders(context, mailboxId))
                    {
                        using (var command = mailboxContext.NewCommand(_folderInsertSql))
                        {
                            AddCommandParameter(command, _folderFieldNames);
                            result = 0;
                            while (reader.Read())
                            {
                                foreach (DbParameter parameter in command.Parameters)
                                {
                                    // Each parameter takes the old row's value of the same column,
                                    // found through the parameter-name map.
                                    parameter.Value = reader[_folderP2filedname[parameter.ParameterName]];
                                }
                                result += command.ExecuteNonQuery();
                                // set mailbox folder information
                                var uniqueId = Convert.ToInt64(reader["UniqueId"]);
                                folderUniqueIds.Add(uniqueId);
                            }
                            // The list is recorded even when it is empty, so the lookup in
                            // UpgradePublicDb still finds this mailbox.
                            SetMailboxFolderInformations(mailboxId, folderUniqueIds);
                        }
                    }
                    LogFactory.LogInstance.WriteInfo(string.Format("Insert {0} data to folder table completed in file {1} completed.", result, mailboxFileName));
                    // insert to item
                    var mailboxAddress = mailbox["MailAddress"].ToString();
                    using (var reader = ReadAllItems(context, mailboxAddress))
                    {
                        using (var command = mailboxContext.NewCommand(_itemInsertSql))
                        {
                            AddCommandParameter(command, _itemFieldNames);
                            result = 0;
                            while (reader.Read())
                            {
                                foreach (DbParameter parameter in command.Parameters)
                                {
                                    parameter.Value = reader[_itemP2filedname[parameter.ParameterName]];
                                }
                                result += command.ExecuteNonQuery();
                            }
                        }
                    }
                    mailboxContext.CommitTransaction(false);
                    LogFactory.LogInstance.WriteInfo(string.Format("Insert {0} data to item table completed in file {1} completed.", result, mailboxFileName));
                }
                catch
                {
                    // Closes the transaction with true, then rethrows to Up, which deletes the
                    // public file but not this mailbox file.
                    mailboxContext.CommitTransaction(true);
                    throw;
                }
            }
        }

        private static string GetInsertSql(
            string tableName, 
            Dictionary<string, DbType> fieldDbTypes,
            out Dictionary<string, string> p2field, 
            out Dictionary<string, string> field2p)
        {
            p2field = new Dictionary<string, string>(fieldDbTypes.Count);
            field2p = new Dictionary<string, string>(fieldDbTypes.Count);
            foreach (var field in fieldDbTypes.Keys)
            {
                var p = string.Format("{0}{1}", ParamterPrefix, field);
                p2field.Add(p, field);
                field2p.Add(field, p);
            }
            return string.Format(
                "Insert into `{0}` (`{1}`) values ({2})", 
                tableName, 
                string.Join("`,`", fieldDbTypes.Keys), 
                string.Join(",", p2field.Keys));
        }

        /// <summary>
        /// Adds typed parameters named exactly like the placeholders from GetInsertSql. Their
        /// values are assigned later, once per row, by the copy loops.
        /// </summary>
        private static void AddCommandParameter(SQLiteCommand command, Dictionary<string, DbType> fieldDbTypes)
        {
            foreach (var fieldDbType in fieldDbTypes)
            {
                command.Parameters.Add(string.Format("{0}{1}", ParamterPrefix, fieldDbType.Key), fieldDbType.Value);
            }
        }

        /// <summary>
        /// Takes the current maximum UniqueId of each old table. An empty table, or a maximum of 0,
        /// is replaced with that table's start index; for example, an empty FolderSync gives
        /// TableIncrementPid.FolderStartIndex. The three values are then encoded with GetDbStr into
        /// one string under ExchangeTableInformation.DbName.
        /// </summary>
        private IncrementPidModel GetIncrementalUniqueId(ContextForUpgrade context)
        {
            var mailboxMaxUniqueIdSql = "select max(uniqueid) from MailboxSync";
            var folderMaxUniqueIdSql = "select max(uniqueid) from FolderSync";
            var itemMaxUniqueIdSql = "select max(uniqueid) from ItemSync";
            long mailboxUniqueId = GetUniqueId(context, mailboxMaxUniqueIdSql);
            if ( mailboxUniqueId== 0)
            {
                mailboxUniqueId = TableIncrementPid.MailboxStartIndex;
            }
            long folderUniqueId = GetUniqueId(context, folderMaxUniqueIdSql);
            if (folderUniqueId == 0)
            {
                folderUniqueId = TableIncrementPid.FolderStartIndex;
            }
            long itemUniqueId = GetUniqueId(context, itemMaxUniqueIdSql);
            if (itemUniqueId == 0)
            {
                itemUniqueId = TableIncrementPid.ItemStartIndex;
            }
            var tableList = new List<TableIncrementPid>(3);
            tableList.Add(new TableIncrementPid(ExchangeTableInformation.MailboxTableName, mailboxUniqueId));
            tableList.Add(new TableIncrementPid(ExchangeTableInformation.FolderTableName, folderUniqueId));
            tableList.Add(new TableIncrementPid(ExchangeTableInformation.MailItemTableName, itemUniqueId));
            return new IncrementPidModel
            {
                DbName = ExchangeTableInformation.DbName,
                DbIncrementStringValue = TableIncrementPid.GetDbStr(tableList)
            };
        }

        /// <summary>
        /// The aggregate query returns one row even when the table is empty; its NULL value is
        /// returned as 0.
        /// </summary>
        public long GetUniqueId(ContextForUpgrade context, string sql)
        {
            using (var reader = context.ExecuteSqlQuery(sql))
            {
                reader.Read();
                if (reader[0] is DBNull)
                {
                    return 0;
                }
                return Convert.ToInt64(reader[0]);
            }
        }

        /// <summary>
        /// No reverse step exists; the old file is left as it was and the new files are kept.
        /// </summary>
        public override bool Down(ContextForUpgrade context)
        {
            // not need to do anything
            return false;
        }

        private string GetPublicDbFileName()
        {
            return Path.Combine(CatalogFolder, _publicDbName);
        }

        /// <summary>
        /// MailboxSync columns match _mailboxFieldNames. IncrementPid is keyed by DbName, so a
        /// second seed row with the same DbName would fail.
        /// </summary>
        private void CreatePublicDbTables(ContextForUpgrade publicDbContext)
        {
            var publicDbName = GetPublicDbFileName();
            publicDbContext.ExecuteDdl(
@"CREATE TABLE MailboxSync (
    UniqueId        INTEGER        PRIMARY KEY,
    FolderTree      NVARCHAR,
    DisplayName     NVARCHAR (255),
    Id              NVARCHAR,
    MailAddress     NVARCHAR (255),
    Name            NVARCHAR,
    RootFolderId    NVARCHAR (512),
    SyncStatus      NVARCHAR,
    OtherProperties NVARCHAR,
    TotalItemCount  INT            NOT NULL,
    MailboxSize     INTEGER        NOT NULL,
    AllFolderUniqueIds NVARCHAR
);");
            publicDbContext.ExecuteDdl(
@"CREATE TABLE IncrementPid (
    DbName                 NVARCHAR (128) NOT NULL
                                          PRIMARY KEY,
    DbIncrementStringValue NVARCHAR
);");
        }

        private string GetMailboxNewDbPath(string mailboxId)
        {
            var mailboxName = string.Format("{0}{1}", mailboxId, _suffix);
            return Path.Combine(CatalogFolder, mailboxName);
        }

        /// <summary>
        /// NOT NULL columns such as DisplayName, ParentFolderId, CreateTime and ItemClass make any
        /// old row with NULL there throw on insert, which sends the whole mailbox down the failure
        /// path.
        /// </summary>
        private void CreateMailboxDb(ContextForUpgrade mailboxContext)
        {
            mailboxContext.ExecuteDdl(
@"CREATE TABLE FolderSync (
    UniqueId         INTEGER        PRIMARY KEY,
    ChildItemCount   INT            NOT NULL,
    DisplayName      NVARCHAR (255) NOT NULL,
    FolderId         NVARCHAR (512),
    FolderType       NVARCHAR (64),
    Location         NVARCHAR,
    MailboxAddress   NVARCHAR (255),
    ParentFolderId   NVARCHAR (512) NOT NULL,
    ChildFolderCount INT            NOT NULL,
    SyncStatus       NVARCHAR,
    ChangeKey        NVARCHAR,
    MailboxId        NVARCHAR,
    OtherProperties  NVARCHAR,
    WellknowName     NVARCHAR,
    TempColumn1      NVARCHAR,
    TempColumn2      NVARCHAR
);");

            mailboxContext.ExecuteDdl(
@"CREATE TABLE ItemSync (
    ItemId          NVARCHAR (512),
    UniqueId        INTEGER        PRIMARY KEY,
    CreateTime      DATETIME       NOT NULL,
    DisplayName     NVARCHAR,
    ItemClass       NVARCHAR (64)  NOT NULL,
    Location        NVARCHAR (512),
    ParentFolderId  NVARCHAR (512) NOT NULL,
    Size            INT            NOT NULL,
    ActualSize      INT            NOT NULL,
    SyncStatus      NVARCHAR,
    ChangeKey       NVARCHAR,
    OtherProperties NVARCHAR,
    IsRead          BIT,
    MailboxAddress  NVARCHAR,
    HasAttachment   BIT,
    Sender          NVARCHAR,
    Receiver        NVARCHAR,
    SendTime        DATETIME,
    ReceiveTime     DATETIME,
    Important       TINYINT,
    ShowColumn1     NVARCHAR,
    ShowColumn2     NVARCHAR,
    ShowColumn3     NVARCHAR,
    ShowColumn4     NVARCHAR,
    ShowColumn5     NVARCHAR,
    ShowColumn6     NVARCHAR,
    ShowColumn7     NVARCHAR,
    ShowColumn8     NVARCHAR
);");
        }


        /// <summary>
        /// The caller owns the returned reader and disposes it.
        /// </summary>
        private SQLiteDataReader ReadAllMailboxes(ContextForUpgrade oldContext)
        {
            return oldContext.ExecuteSqlQuery("select * from MailboxSync");
        }

        /// <summary>
        /// Filters folders by MailboxId, while items are filtered by mailbox address.
        /// </summary>
        private SQLiteDataReader ReadAllFolders(ContextForUpgrade oldContext, string mailboxId)
        {
            var command = oldContext.NewCommand("select * from FolderSync where MailboxId=@mailboxId");
            command.Parameters.AddWithValue("@mailboxId", mailboxId);
            return command.ExecuteReader();
        }

        /// <summary>
        /// Items are matched by mailboxAddress, so an item row without an address is not copied to
        /// any mailbox file.
        /// </summary>
        private SQLiteDataReader ReadAllItems(ContextForUpgrade oldContext, string mailboxAddress)
        {
            var command = oldContext.NewCommand("select * from ItemSync where mailboxAddress=@mailboxAddress");
            command.Parameters.AddWithValue("@mailboxAddress", mailboxAddress);
            return command.ExecuteReader();
        }
    }
}
