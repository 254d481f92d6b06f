using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.SharePoint.Db.DbModel;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A list item (list catalog), keyed by its SharePoint id. Its field values are in ArcListItemData.
    /// </summary>
    [Table("ArcListItem")]
    public class ArcListItem : IKeyOper
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        [Index]
        public Guid ParentListId { get; set; }

        public long ParentListPId { get; set; }

        public Guid ParentFolderId { get; set; }

        /// <summary>
        /// The list item id of the folder that holds the item, 0 at the list's root.
        /// </summary>
        public int FolderPId { get; set; }

        public string DisplayName { get; set; }

        public string Client_Title { get; set; }

        public int FileSystemObjectType { get; set; }

        public Guid FileId { get; set; }

        public Guid FolderId { get; set; }

        public string FileName { get; set; }

        public string FileServerRelativeUrl { get; set; }

        public string DirUrl { get; set; }

        public string FileUrl { get; set; }

        public string FileDirUrl { get; set; }

        public string ContentTypeId { get; set; }

        public bool HasAttachments { get; set; }

        public bool HasUniqueRoleAssignments { get; set; }

        public bool CommentsDisabled { get; set; }

        public int CommentsDisabledScope { get; set; }

        public string ServerRedirectedEmbedUri { get; set; }

        public string ServerRedirectedEmbedUrl { get; set; }

        public long GetKeyHashCodeOfDb()
        {
            return this.Id;
        }

        public long GetKeyHashCodeOfServer()
        {
            return this.Id;
        }

        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.Id = ((ArcListItem)oldObj).Id;
        }

        /// <summary>
        /// The columns that identify a list item.
        /// </summary>
        public static List<string> GetPrimaryKey()
        {
            return new List<string>() { "Id" };
        }
    }
}
