using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// The creatable information of a list.
    /// </summary>
    [Table("ArcListCreatablesInfo")]
    public class ArcListCreatablesInfo:ArcCreatablesInfo
    {
    /// <summary>
        /// The ListId for listitem items.
        /// </summary>
        [Key]
        public Guid ListId { get; set; }
    }

    /// <summary>
    /// Base for the creatable settings; with no Table attribute its members become columns of
    /// ArcListCreatablesInfo, which is keyed by ListId alone, so a list has one row.
    /// CreatablesCollections keeps the whole collection as a single string.
    /// </summary>
    public class ArcCreatablesInfo
    {
        /// <summary>
        /// Gets a Boolean value that specifies whether folders can be created in this list.
        /// </summary>
        public bool CanCreateFolders { get; set; }

        /// <summary>
        /// Gets or sets a Boolean value that specifies whether items can be created in this list using the Item Add form or the Add Item button.
        /// </summary>
        public bool CanCreateItems { get; set; }

        /// <summary>
        /// Gets a Boolean value that specifies whether files can be uploaded to this list.
        /// If set to true, this option will override the settings from the IsAddFormPopupEnabled Property .
        /// </summary>
        public bool CanUploadFiles { get; set; }

        /// <summary>
        /// The collections allows server to relax sharepoint artifacts in server controls when need to export, such as we want too render imaource aspx object control to HTML and CSS
        /// </summary>
        public string CreatablesCollections { get; set; }
    }

    /// <summary>
    /// Describes one creatable item; it carries no key or table attribute.
    /// </summary>
    public class ArcCreatableItemInfo
    {
        /// <summary>
        /// Gets the associated Microsoft Word template, to use when creating new documents.
        /// 这里进行文档模板扩展用于Word文档的创建敏捷度
        /// </summary>
        public int DocumentTemplate { get; set; }

        /// <summary>
        /// Gets the extension of the file to be used when creating a new List Item.
        /// </summary>
        public string FileExtension { get; set; }

        /// <summary>
        /// Gets the type of the File.
        /// </summary>
        public string ItemType { get; set; }
    }
}
