/*
 * Two schema upgrade steps for SharePoint backup catalog databases, each a DbVersion that hands
 * its version number and description to the base constructor. Up picks the tables to create from
 * the prefix of the database file name: list, web or site. For list databases, the 7.0.4455.328
 * step also fills the new disk tables from existing file, version and attachment rows. It checks
 * each computed local path under RootDataFolder and records items with missing files in the
 * incomplete table. The 8.0 step adds two site-level tables only when they are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange;

namespace Pellara.Office365.SharePoint.Protect.Upgrade
{
    /// <summary>
    /// Upgrade step that adds tables recording where each backed-up list item, file version and
    /// attachment lives on disk, and seeds them for list databases.
    /// </summary>
    public class Version7_0_4455_328 : DbVersion
    {
        public static readonly System.Version VersionNumber = new System.Version(7, 0, 4455, 328);
        public static readonly string Description = "Add list item local path information.";
        /// <summary>
        /// Keyed by (ListItemId, ID). InsertFileDisk writes ID 0 for an item's current file and the
        /// version's own ID for each older version, so each version of an item gets one row.
        /// </summary>
        private static readonly string CreateListFileTableSql = "CREATE TABLE ArcListItemFileDisk (\r\n    ListItemId   integer,\r\n    ID           integer,\r\n    FileVersionLable NVARCHAR,\r\n    LocalPath    NVARCHAR,\r\n    ModifiedTime DATETIME,\r\n    IsDeleted    bit,\r\n    PRIMARY KEY(ListItemId,ID)\r\n)";
        /// <summary>
        /// Keyed by (ListItemId, FileName), so an item can hold each attachment name once.
        /// </summary>
        private static readonly string CreateListItemAttachmentTableSql = "CREATE TABLE ArcListItemAttachmentDisk (\r\n    ListItemId   integer,\r\n    FileName     NVARCHAR,\r\n    LocalPath    NVARCHAR,\r\n    ModifiedTime DATETIME,\r\n    IsDeleted    bit,\r\n    PRIMARY KEY(ListItemId,FileName)\r\n)";
        /// <summary>
        /// One row per list item. This step creates the table but inserts no rows into it.
        /// </summary>
        private static readonly string CreateListItemTableSql = "CREATE TABLE ArcListItemDisk (\r\n    ListItemId   integer  PRIMARY KEY,\r\n    LocalPath    NVARCHAR,\r\n    ModifiedTime DATETIME,\r\n    IsDeleted    bit\r\n)";
        /// <summary>
        /// Runs against web databases and creates ArcListDisk, keyed by a uniqueidentifier Id with
        /// an integer PID.
        /// </summary>
        private static readonly string CreateWebTableSql = "CREATE TABLE ArcListDisk (\r\n    PID          integer,\r\n    Id           uniqueidentifier          PRIMARY KEY,\r\n    ModifiedTime DATETIME,\r\n    LocalPath    NVARCHAR,\r\n    IsDeleted    bit\r\n)";
        /// <summary>
        /// Runs against site databases and creates ArcWebDisk, with the same column layout as the
        /// table created for web databases.
        /// </summary>
        private static readonly string CreateSiteTableSql = "CREATE TABLE ArcWebDisk (\r\n    PID          INTEGER,\r\n    Id           uniqueidentifier          PRIMARY KEY,\r\n    ModifiedTime DATETIME,\r\n    LocalPath    NVARCHAR,\r\n    IsDeleted    bit\r\n)";
        public Version7_0_4455_328()
            : base(VersionNumber, Description)
        {
        }

        /// <summary>
        /// The prefix tests run in order and the first match wins. A file name matching none of
        /// them is left unchanged, and the method still returns true.
        /// </summary>
        public override bool Up(ContextForUpgrade context)
        {
            string fileName = Pellara.Office365.Exchange.Util.IOEx.GetFileName(context.DbFileName);
            if (fileName.StartsWith(Office365.SharePoint.Db.ArcSharePointDbContextBaseInternal.ListDbPrefix))
            {
                // The three tables must exist before InsertDiskData, because its batch inserts
                // write into them.
                context.ExecuteDdl(CreateListItemTableSql);
                context.ExecuteDdl(CreateListItemAttachmentTableSql);
                context.ExecuteDdl(CreateListFileTableSql);

                InsertDiskData(context);
            }
            else if (fileName.StartsWith(Office365.SharePoint.Db.ArcSharePointDbContextBaseInternal.WebDbPrefix))
            {
                context.ExecuteDdl(CreateWebTableSql);
            }
            else if (fileName.StartsWith(Office365.SharePoint.Db.ArcSharePointDbContextBaseInternal.SiteDbPrefix))
            {
                context.ExecuteDdl(CreateSiteTableSql);
            }
            return true;
        }

        /// <summary>
        /// Both helpers share notexitFileItems, keyed by list item Id, so an item with several
        /// missing files is recorded once. Afterwards, each such item gets an incomplete row unless
        /// it already has one.
        /// </summary>
        private void InsertDiskData(ContextForUpgrade context)
        {
            var items = TableInformationForSqlite.Query<ArcListItem>(context.SqlConnect, SharePointTableInformation.ArcListItemTableName, SharePointTableInformation.DbName, null, null);
            var incompleteItems = TableInformationForSqlite.Query<ArcListItemIncomplete>(context.SqlConnect, SharePointTableInformation.ArcListItemIncompleteTableName, SharePointTableInformation.DbName, null, null);
            // Lookup by ListItemId, used below to skip items that already have an incomplete row.
            var inccompleted = CollectionUtil.Dic_ConvertToDictionary<int, ArcListItemIncomplete>(incompleteItems, m => m.ListItemId);

            // The stored local paths are relative. They are combined with this folder only to test
            // whether each file exists.
            string rootFolder = RootDataFolder;

            var notexitFileItems = new Dictionary<int, ArcListItem>(items.Count());
            InsertFileDisk(context, items, rootFolder, notexitFileItems);

            InsertAttachmentDisk(context, items, rootFolder, notexitFileItems);

            if (notexitFileItems.Count > 0)
            {
                List<ArcListItemIncomplete> incompleties = new List<ArcListItemIncomplete>(notexitFileItems.Count);
                foreach (var notexitFileItem in notexitFileItems.Values)
                {
                    //already in incompleted 
                    if (!inccompleted.ContainsKey(notexitFileItem.Id))
                    {
                        // The new row starts with a single change-history entry,
                        // ListItemFileNotExist, stamped with the current local time.
                        var itemIncom = new ArcListItemIncomplete() { ListItemId = notexitFileItem.Id };
                        itemIncom.SetChangeHistory(new List<ChangeDetail>()
                        {
                            new ChangeDetail(Model.ChangeReason.ListItemFileNotExist,DateTime.Now)
                        });
                        incompleties.Add(itemIncom);
                    }

                    // This warning is written for every missing item, including items skipped
                    // above because they already have an incomplete row.
                    LogFactory.LogInstance.WriteWarning(string.Format("    list item [{0}][{1}][{2}] file can't find, add to incompleted table to backup current time.",
                        notexitFileItem.Id,
                        notexitFileItem.DisplayName,
                        notexitFileItem.FileName));
                }

                // This can be empty even when files are missing, if every affected item already
                // had an incomplete row.
                if (incompleties.Count > 0)
                {
                    TableInformationForSqlite.BatchInsert<ArcListItemIncomplete>(context.SqlConnect, SharePointTableInformation.ArcListItemIncompleteTableName, SharePointTableInformation.DbName, incompleties, true);
                }
            }
        }

        /// <summary>
        /// Writes one disk row per attachment of each list item, using the path
        /// GetAttachmentRelativePath builds from the attachment's ServerRelativeUrl and FileName.
        /// Attachments whose ListItemId matches no list item are never visited. Example: item 5 has
        /// two attachments and one of them is missing on disk, so two rows are written and item 5
        /// is marked missing.
        /// </summary>
        private void InsertAttachmentDisk(ContextForUpgrade context, IEnumerable<ArcListItem> listItems, string rootFolder, Dictionary<int, ArcListItem> notexitFileItems)
        {
            var attachments = TableInformationForSqlite.Query<ArcAttachment>(context.SqlConnect, SharePointTableInformation.ArcAttachmentTableName, SharePointTableInformation.DbName, null, null);
            var dicAttachments = CollectionUtil.Dic_ConvertToDictionaryList<int, ArcAttachment>(attachments, m => m.ListItemId);

            // Only a capacity hint of two attachments per item. The list grows past it as needed.
            List<ArcListItemAttachmentDisk> diskAttachmentInfos = new List<ArcListItemAttachmentDisk>(listItems.Count() * 2);
            foreach (var listItem in listItems)
            {
                List<ArcAttachment> arcAttachments;
                if (dicAttachments.TryGetValue(listItem.Id, out arcAttachments))
                {
                    foreach (var itemAttac in arcAttachments)
                    {
                        ArcListItemAttachmentDisk itemAttachDisk = new ArcListItemAttachmentDisk()
                        {
                            FileName = itemAttac.FileName,
                            IsDeleted = false,
                            ListItemId = listItem.Id,
                            ModifiedTime = DateTime.Now,
                            LocalPath = Office365.SharePoint.Protect.Backup.ArcListItemFileUtil.GetAttachmentRelativePath(itemAttac.ServerRelativeUrl, itemAttac.FileName)
                        };

                        diskAttachmentInfos.Add(itemAttachDisk);

                        if (!Pellara.Office365.Exchange.Util.IOEx.FileExist(Pellara.Office365.Exchange.Util.IOEx.PathCombine(rootFolder, itemAttachDisk.LocalPath), false))
                        {
                            // The indexer is used instead of Add, so an item already marked by
                            // another missing file or by InsertFileDisk overwrites its entry
                            // rather than throwing.
                            notexitFileItems[listItem.Id] = listItem;
                        }
                    }
                }
            }

            if (diskAttachmentInfos.Count > 0)
            {
                TableInformationForSqlite.BatchInsert<ArcListItemAttachmentDisk>(context.SqlConnect, SharePointTableInformation.ArcListItemAttachmentDiskTableName, SharePointTableInformation.DbName, diskAttachmentInfos, true);
            }
        }

        /// <summary>
        /// Writes disk rows for each list item that has an ArcFile: one row for the current file
        /// with Id 0, plus one row per stored version with the version's ID. Every path uses the
        /// file's ServerRelativeUrl and Name with that row's version label. Example: item 7 has
        /// label 3.0 and versions 512 (1.0) and 1024 (2.0), giving rows (7,0,3.0), (7,512,1.0) and
        /// (7,1024,2.0).
        /// </summary>
        private static void InsertFileDisk(ContextForUpgrade context, IEnumerable<ArcListItem> listItems, string rootFolder, Dictionary<int, ArcListItem> notexitFileItems)
        {
            var arcFiles = TableInformationForSqlite.Query<ArcFile>(context.SqlConnect, SharePointTableInformation.ArcFileTableName, SharePointTableInformation.DbName, null, null);
            // Keyed by ListItemId, which assumes one current file per list item.
            var arcFileDic = CollectionUtil.Dic_ConvertToDictionary<int, ArcFile>(arcFiles, m => m.ListItemId);

            var arcFileVersions = TableInformationForSqlite.Query<ArcFileVersion>(context.SqlConnect, SharePointTableInformation.ArcFileVersionTableName, SharePointTableInformation.DbName, null, null);
            var arcFileVersionDic = CollectionUtil.Dic_ConvertToDictionaryList<int, ArcFileVersion>(arcFileVersions, m => m.ListItemId);

            List<ArcListItemFileDisk> diskFileinfos = new List<ArcListItemFileDisk>(listItems.Count() * 3);
            foreach (var listItem in listItems)
            {
                ArcFile arcFile = null;
                // List items with no file row, such as plain list entries, get no file disk rows.
                if (arcFileDic.TryGetValue(listItem.Id, out arcFile))
                {
                    ArcListItemFileDisk itemFile = new ArcListItemFileDisk()
                    {
                        FileVersionLable = arcFile.UIVersionLabel,
                        Id = 0,
                        IsDeleted = false,
                        ListItemId = listItem.Id,
                        LocalPath = Office365.SharePoint.Protect.Backup.ArcListItemFileUtil.GetFileRelativePath(arcFile.ServerRelativeUrl, arcFile.UIVersionLabel, arcFile.Name),
                        ModifiedTime = DateTime.Now
                    };

                    //file contrast
                    if (!Pellara.Office365.Exchange.Util.IOEx.FileExist(Pellara.Office365.Exchange.Util.IOEx.PathCombine(rootFolder, itemFile.LocalPath), false))
                    {
                        notexitFileItems[listItem.Id] = listItem;
                    }

                    List<ArcFileVersion> fileVerions = null;
                    if (arcFileVersionDic.TryGetValue(listItem.Id, out fileVerions))
                    {
                        // The current-file row is added in both branches. Here it goes in ahead of
                        // its versions.
                        diskFileinfos.Add(itemFile);
                        foreach (var fileItemver in fileVerions)
                        {
                            ArcListItemFileDisk itemFileVersion = new ArcListItemFileDisk()
                            {
                                FileVersionLable = fileItemver.VersionLabel,
                                Id = fileItemver.ID,
                                IsDeleted = false,
                                ListItemId = listItem.Id,
                                LocalPath = Office365.SharePoint.Protect.Backup.ArcListItemFileUtil.GetFileRelativePath(arcFile.ServerRelativeUrl, fileItemver.VersionLabel, arcFile.Name),
                                ModifiedTime = DateTime.Now
                            };

                            // Each version is checked separately, so any one missing version marks
                            // the whole item.
                            if (!Pellara.Office365.Exchange.Util.IOEx.FileExist(Pellara.Office365.Exchange.Util.IOEx.PathCombine(rootFolder, itemFileVersion.LocalPath), false))
                            {
                                notexitFileItems[listItem.Id] = listItem;
                            }
                            diskFileinfos.Add(itemFileVersion);
                        }
                    }
                    else
                    {
                        diskFileinfos.Add(itemFile);
                    }
                }
            }

            // The insert is skipped when no list item had a file.
            if (diskFileinfos.Count > 0)
                TableInformationForSqlite.BatchInsert<ArcListItemFileDisk>(context.SqlConnect, SharePointTableInformation.ArcListItemFileDiskTableName, SharePointTableInformation.DbName, diskFileinfos, true);
        }

        /// <summary>
        /// Returns true for any catalog file. The choice of which tables to touch is made later in
        /// Up, from the database file name.
        /// </summary>
        public override bool IsNeedUpgrade(string catalogFile)
        {
            return true;
        }

        /// <summary>
        /// Adds nothing beyond the base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }

    /// <summary>
    /// Upgrade step that adds site property and group info tables to site databases.
    /// </summary>
    public class Version8_0 : DbVersion
    {
        public static readonly System.Version VersionNumber = new System.Version(8, 0, 0, 0);

        public static readonly string Description = "Add ArcSiteProperties, ArcO365GroupInfo";

        /// <summary>
        /// Url is the primary key and is declared with a length of 128, unlike the other unsized
        /// nvarchar columns.
        /// </summary>
        private static readonly string CreateArcSitePropertiesTableSql = "CREATE TABLE ArcSiteProperties (\r\n    Url\tnvarchar(128),\r\n\tTitle\tnvarchar,\r\n\tCompatibilityLevel\tint,\r\n\tOwner\tnvarchar,\r\n\tStorageMaximumLevel\tinteger ,\r\n\tStorageWarningLevel\tinteger,\r\n\tUserCodeMaximumLevel\tfloat ,\r\n\tUserCodeWarningLevel\tfloat ,\r\n\tTemplate\tnvarchar,\r\n\tPRIMARY KEY(Url)\r\n)";

        private static readonly string CreateArcO365GroupInfoTableSql = "CREATE TABLE ArcO365GroupInfo(\r\n    ObjectId\tnvarchar(128),\r\n\tDisplayName\tnvarchar,\r\n\tPRIMARY KEY(ObjectId)\r\n)";

        public Version8_0() : base(VersionNumber, Description) { }

        /// <summary>
        /// Acts only on files with the site prefix. Each table is created only when IsTableExist
        /// reports it missing, so running the step again on an upgraded database changes nothing.
        /// </summary>
        public override bool Up(ContextForUpgrade context)
        {
            string fileName = Pellara.Office365.Exchange.Util.IOEx.GetFileName(context.DbFileName);
            if (fileName.StartsWith(Office365.SharePoint.Db.ArcSharePointDbContextBaseInternal.SiteDbPrefix))
            {
                if (!context.IsTableExist("ArcSiteProperties"))
                {
                    context.ExecuteDdl(CreateArcSitePropertiesTableSql);
                }

                if (!context.IsTableExist("ArcO365GroupInfo"))
                {
                    context.ExecuteDdl(CreateArcO365GroupInfoTableSql);
                }
            }
            
            // Returns true whether or not any table was created.
            return true;
        }

        /// <summary>
        /// Returns true for any catalog file, like the earlier step.
        /// </summary>
        public override bool IsNeedUpgrade(string catalogFile)
        {
            return true;
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
