/*
 * Hands out increasing numeric ids per database table and holds the table names those ids are
 * keyed by. A TableIncrementPid pairs a table name with its last issued id. The constructor seeds
 * that id from a static map of start values for the mailbox, folder and item tables, and GetNextId
 * advances it one step at a time. GetDbStr turns a list of these counters into one JSON string.
 * DefaultIncrementPid is a bare IIncrementalPid holder for a database name and a string value.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
namespace Pellara.Office365.Exchange.DbUtil
{
    public class TableIncrementPid
    {
        /// <summary>
        /// Start values give each kind of id its own numeric band: mailbox ids above 1, folder ids
        /// above 1,000,000,000 and item ids above 10,000,000,000,000. The bands stay apart only
        /// while mailbox ids stay below 1,000,000,000 and folder ids below 10,000,000,000,000.
        /// </summary>
        public const long MailboxStartIndex = 1;
        public const long FolderStartIndex = 1000000000;
        public const long ItemStartIndex = 10000000000000;
        /// <summary>
        /// Keyed by the values of the ExchangeTableInformation name fields as read when this class
        /// is first initialized, so later reassigning those public static fields does not change
        /// these keys. Lookups use the default case-sensitive ordinal comparer, so "foldersync"
        /// would not match.
        /// </summary>
        private static Dictionary<string, long> _specicalTableInitPid = new Dictionary<string, long>
                {
                    {ExchangeTableInformation.MailboxTableName,MailboxStartIndex},
                    {ExchangeTableInformation.FolderTableName,FolderStartIndex},
                    {ExchangeTableInformation.MailItemTableName,ItemStartIndex}
                };

        /// <summary>
        /// Leaves TableName null and Id 0, so the first GetNextId call returns 1.
        /// </summary>
        public TableIncrementPid()
        {
        }

        /// <summary>
        /// Seeds Id with the table's start value, which is not itself handed out: for "FolderSync",
        /// Id becomes 1,000,000,000 and the first GetNextId returns 1,000,000,001. A table not in
        /// the map, such as "ArcWeb", starts at 1 and first yields 2. A null tableName makes
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        public TableIncrementPid(string tableName)
        {
            TableName = tableName;
            long id;
            if (_specicalTableInitPid.TryGetValue(tableName, out id))
            {
                Id = id;
            }
            else
            {
                Id = 1;
            }
        }

        /// <summary>
        /// Treats id as the last issued value, so passing a stored Id resumes the sequence without
        /// repeating it: id 41 gives 42 next.
        /// </summary>
        public TableIncrementPid(string tableName, long id)
        {
            TableName = tableName;
            Id = id;
        }

        public string TableName { get; set; }
        public long Id { get; set; }

        /// <summary>
        /// Increments before returning, so afterwards Id equals the value just handed out, and that
        /// is the value to keep for continuing the sequence.
        /// </summary>
        public long GetNextId()
        {
            var id = Id + 1;
            Id = id;
            return id;
        }

        /// <summary>
        /// JavaScriptSerializer writes each entry's public TableName and Id, giving one JSON array
        /// with an object per counter.
        /// </summary>
        public static string GetDbStr(List<TableIncrementPid> items)
        {
            var jsCls = new JavaScriptSerializer();
            return jsCls.Serialize(items);
        }
    }

    internal class DefaultIncrementPid : IIncrementalPid
    {
        public string DbName { get; set; }

        public string DbIncrementStringValue { get; set; }
    }

    /// <summary>
    /// These are static fields rather than constants, so their values are read at run time. The
    /// three sync-table names are the keys TableIncrementPid uses to pick start ids.
    /// </summary>
    public static class ExchangeTableInformation
    {
        public static string DbName = "Sqlite";

        public static string FolderTableName = "FolderSync";

        public static string MailboxTableName = "MailboxSync";

        public static string IncrementPidTableName = "IncrementPid";

        public static string MailItemTableName = "ItemSync";
    }

    /// <summary>
    /// Plain name strings with no start values attached, so any of these tables given to
    /// TableIncrementPid starts at 1.
    /// </summary>
    public static class SharePointTableInformation
    {
        public static string DbName = "SPDb";
        public static string ArcSiteInfoTableName = "ArcSiteInfo";
        public static string ArcSitePropsTableName = "ArcSiteProperties";
        public static string ArcWebTableName = "ArcWeb";
        public static string ArcWebDiskTableName = "ArcWebDisk";
        public static string ArcWebIncompleteTableName = "ArcWebIncomplete";
        public static string ArcO365GroupInfoTableName = "ArcO365GroupInfo";
        public static string ArcListTableName = "ArcList";
        public static string ArcListDiskTableName = "ArcListDisk";
        public static string ArcListIncompleteTableName = "ArcListIncomplete";
        public static string ArcWebChangeTokenTableName = "ArcWebChangeToken";
        public static string ArcWebFieldsCollectionTableName = "ArcWebFieldsCollection";
        public static string ArcWebFolderCollectionTableName = "ArcWebFolderCollection";
        public static string ArcWebAvailableContentTypeCollectionTableName = "ArcWebAvailableContentTypeCollection";
        public static string ArcWebAvailableFieldCollectionTableName = "ArcWebAvailableFieldCollection";
        public static string ArcWebContentTypeCollectionTableName = "ArcWebContentTypeCollection";
        public static string ArcWebGroupCollectionTableName = "ArcWebGroupCollection";
        public static string ArcWebUserCollectionTableName = "ArcWebUserCollection";
        public static string ArcWebRoleDefinitionCollectionTableName = "ArcWebRoleDefinitionCollection";
        public static string ArcContentTypeTableName = "ArcContentType";
        public static string ArcContentTypeFieldLinkCollectionTableName = "ArcContentTypeFieldLinkCollection";
        public static string ArcContentTypeFieldCollectionTableName = "ArcContentTypeFieldCollection";
        public static string ArcFieldTableName = "ArcField";
        public static string ArcFolderTableName = "ArcFolder";
        public static string ArcUserTableName = "ArcUser";
        public static string ArcGroupTableName = "ArcGroup";
        public static string ArcUserGroupCollectionTableName = "ArcUserGroupCollection";
        public static string ArcUserAlertCollectionTableName = "ArcUserAlertCollection";
        public static string ArcUserUserIdInfoTableName = "ArcUserUserIdInfo";
        public static string ArcListChangeTokenTableName = "ArcListChangeToken";
        public static string ArcListFieldCollectionTableName = "ArcListFieldCollection";
        public static string ArcListViewCollectionTableName = "ArcListViewCollection";
        public static string ArcListContentTypeCollectionTableName = "ArcListContentTypeCollection";
        public static string ArcListItemIncompleteTableName = "ArcListItemIncomplete";
        public static string ArcListItemTableName = "ArcListItem";
        public static string ArcListItemDiskTableName = "ArcListItemDisk";
        public static string ArcListItemFileDiskTableName = "ArcListItemFileDisk";
        public static string ArcListItemAttachmentDiskTableName = "ArcListItemAttachmentDisk";
        public static string ArcAttachmentTableName = "ArcAttachment";
        public static string ArcListItemDataTableName = "ArcListItemData";
        public static string ArcFileTableName = "ArcFile";
        public static string ArcListItemFolderTableName = "ArcListItemFolder";
        public static string ArcFileVersionTableName = "ArcFileVersion";
        public static string ArcViewTableName = "ArcView";
    }
}
