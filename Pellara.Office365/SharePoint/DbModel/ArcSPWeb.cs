/*
 * Maps SharePoint webs and the content types and fields available in each web to three tables.
 * ArcWeb keeps a database Int64 PID alongside the server Guid Id, and its key methods expose both
 * so a stored row can be matched to a server web; SetDbKeyByOldObj and SetIncrementUniqueId are
 * its two ways of setting PID. The two availability tables build both keys by hashing a
 * "parent_child" string, one from database PIds and one from server ids, and copy the PIds from an
 * older row when replacing it. GetSelectKeys names a small subset of ArcWeb's properties,
 * including the parent links.
 */
namespace Pellara.Office365.SharePoint.DbModel
{
    using Pellara.Office365.Exchange.DbUtil;
    using Pellara.Office365.SharePoint.Db.DbModel;
    using Pellara.Office365.SharePoint.Model;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.ComponentModel.DataAnnotations;

    [Table("ArcWeb")]
    public class ArcWeb : IKey, IClientObject, IKeyOper, ISetIncrementUniqueId
    {
        /// <summary>
        /// The database identity of the row, set by SetIncrementUniqueId or carried over by
        /// SetDbKeyByOldObj; the server identity is Id.
        /// </summary>
        [Key]
        public System.Int64 PID { get; set; }

        public System.String AlternateCssUrl { get; set; }

        public System.Boolean DocumentLibraryCalloutOfficeWebAppPreviewersDisabled { get; set; }

        public System.Boolean EnableMinimalDownload { get; set; }

        /// <summary>
        /// The indexed server Guid that GetKeyHashCodeOfServer hashes.
        /// </summary>
        [Index]
        public System.Guid Id { get; set; }

        public System.Boolean IsMultilingual { get; set; }

        public System.Int64 Language { get; set; }

        public System.DateTime LastItemModifiedDate { get; set; }

        public System.DateTime LastItemUserModifiedDate { get; set; }

        public System.String MasterUrl { get; set; }

        public System.Boolean DisableFlows { get; set; }

        public System.Boolean DisableAppViews { get; set; }

        public System.Int32 DesignPackagePId { get; set; }

        public System.Guid DesignPackageId { get; set; }

        public System.String DesignerDownloadUrlForCurrentUser { get; set; }

        public System.Int32 AssociatedMemberGroupId { get; set; }

        public System.Int32 AssociatedOwnerGroupId { get; set; }

        public System.Int32 AssociatedVisitorGroupId { get; set; }

        public System.Int32 AuthorId { get; set; }

        public System.Boolean CommentsOnSitePagesDisabled { get; set; }

        public System.Int16 Configuration { get; set; }

        public System.Boolean ContainsConfidentialInfo { get; set; }

        public System.DateTime Created { get; set; }

        public System.Int32 CurrentUserId { get; set; }

        public System.String CustomMasterUrl { get; set; }

        public System.String Description { get; set; }

        public System.Boolean MembersCanShare { get; set; }

        public System.Boolean NavigationUseShared { get; set; }

        public System.Boolean NoCrawl { get; set; }

        public System.Boolean NotificationsInOneDriveForBusinessEnabled { get; set; }

        public System.String SupportedUILanguageIds { get; set; }

        public System.Boolean SyndicationEnabled { get; set; }

        public System.Boolean TenantTagPolicyEnabled { get; set; }

        public System.String ThemedCssFolderUrl { get; set; }

        public System.Boolean ThirdPartyMdmEnabled { get; set; }

        public System.Int32 SiteUserInfoListPId { get; set; }

        public System.Guid SiteUserInfoListId { get; set; }

        public System.String Title { get; set; }

        public System.Boolean HorizontalQuickLaunch { get; set; }

        public System.Boolean TreeViewEnabled { get; set; }

        public System.Int32 UIVersion { get; set; }

        public System.Boolean UIVersionConfigurationEnabled { get; set; }

        public System.String Url { get; set; }

        /// <summary>
        /// Holds the parent web's PId and Guid as a pair; both are among the names returned by
        /// GetSelectKeys.
        /// </summary>
        public System.Int32 ParentWebPId { get; set; }

        public System.Guid ParentWebId { get; set; }

        public System.String WebTemplate { get; set; }

        public System.String SiteLogoUrl { get; set; }

        public System.String SiteLogoDescription { get; set; }

        public System.Boolean NotificationsInSharePointEnabled { get; set; }

        public System.Boolean OverwriteTranslationsOnChange { get; set; }

        public System.String DecodedResourcePath { get; set; }

        public System.Boolean PreviewFeaturesEnabled { get; set; }

        public System.Boolean QuickLaunchEnabled { get; set; }

        public System.Boolean RecycleBinEnabled { get; set; }

        public System.Int64 ArcRegionalSettingsId { get; set; }

        public System.String RequestAccessEmail { get; set; }

        public System.Int32 RootFolderPId { get; set; }

        public System.Guid RootFolderId { get; set; }

        public System.Boolean SaveSiteAsTemplateEnabled { get; set; }

        public System.String DecodedServerRelativePath { get; set; }

        public System.String ServerRelativeUrl { get; set; }

        public System.Boolean ShowUrlStructureForCurrentUser { get; set; }

        public System.Int32 AppInstancePId { get; set; }

        public System.Guid AppInstanceId { get; set; }

        public System.String AllProperties { get; set; }

        public System.Boolean AllowCreateDeclarativeWorkflowForCurrentUser { get; set; }

        public System.Boolean AllowDesignerForCurrentUser { get; set; }

        public System.Boolean AllowAutomaticASPXPageIndexing { get; set; }

        public System.Boolean AllowRevertFromTemplateForCurrentUser { get; set; }

        public System.Boolean AllowRssFeeds { get; set; }

        public System.Boolean AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser { get; set; }

        public System.Boolean AllowSavePublishDeclarativeWorkflowForCurrentUser { get; set; }

        public System.Boolean AllowMasterPageEditingForCurrentUser { get; set; }

        public System.Boolean HasUniqueRoleAssignments { get; set; }

        public System.String ChangeToken { get; set; }

        /// <summary>
        /// The database-side key is the PID unchanged, e.g. PID 9 gives 9.
        /// </summary>
        public long GetKeyHashCodeOfDb()
        {
            return this.PID;
        }

        /// <summary>
        /// The server-side key is Guid.GetHashCode widened to long, so it lies within Int32 range
        /// and equal Guids always give equal values.
        /// </summary>
        public long GetKeyHashCodeOfServer()
        {
            return this.Id.GetHashCode();
        }

        /// <summary>
        /// Copies the PID straight from the older row; the direct cast throws InvalidCastException
        /// when oldObj is not an ArcWeb.
        /// </summary>
        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.PID = ((ArcWeb)oldObj).PID;
        }

        /// <summary>
        /// Sets PID from a counter value supplied by the caller, e.g. 100 makes both PID and
        /// GetKeyHashCodeOfDb return 100.
        /// </summary>
        public void SetIncrementUniqueId(long incrementId)
        {
            this.PID = incrementId;
        }

        /// <summary>
        /// Returns a new list on each call, so callers may modify it; the strings must match ArcWeb
        /// property names exactly, so renaming any of these six properties means updating this
        /// list.
        /// </summary>
        public static List<string> GetSelectKeys()
        {
            return new List<string>() { "PID", "Id", "Url", "Title", "ParentWebPId", "ParentWebId" };
        }
    }

    /// <summary>
    /// Records that a content type is available in a web, keyed by (WebPId, ContentTypePId); the
    /// server ids and OrderN are stored outside the key.
    /// </summary>
    [Table("ArcWebAvailableContentTypeCollection")]
    public class ArcWebAvailableContentTypeCollection : IKeyOper
    {
        [Key]
        [Column(Order = 0)]
        public System.Int64 WebPId { get; set; }

        public System.Guid WebId { get; set; }

        [Key]
        [Column(Order = 1)]
        public System.Int64 ContentTypePId { get; set; }

        public string ContentTypeId { get; set; }

        public int OrderN { get; set; }

        /// <summary>
        /// Hashes "{WebPId}_{ContentTypePId}", e.g. WebPId 3 and ContentTypePId 12 give "3_12"; the
        /// separator keeps (3, 12) apart from (31, 2), which gives "31_2".
        /// </summary>
        public long GetKeyHashCodeOfDb()
        {
            return string.Format("{0}_{1}", this.WebPId, this.ContentTypePId).GetHashCode();
        }

        /// <summary>
        /// The server variant writes the Guid WebId in its default hyphenated form, then an
        /// underscore and the ContentTypeId string, and hashes the result.
        /// </summary>
        public long GetKeyHashCodeOfServer()
        {
            return string.Format("{0}_{1}", this.WebId, this.ContentTypeId).GetHashCode();
        }

        /// <summary>
        /// Takes both PIds from the older row so that the replacement keeps the same composite key;
        /// for any other IKeyOper type the as cast yields null and the first assignment throws.
        /// </summary>
        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            var parentKeyObj = oldObj as ArcWebAvailableContentTypeCollection;
            this.WebPId = parentKeyObj.WebPId;
            this.ContentTypePId = parentKeyObj.ContentTypePId;
        }
    }

    /// <summary>
    /// Records that a field is available in a web; only FieldPId is marked as the key, while WebPId
    /// is an ordinary column.
    /// </summary>
    [Table("ArcWebAvailableFieldCollection")]
    public class ArcWebAvailableFieldCollection : IKeyOper
    {
        public System.Int64 WebPId { get; set; }

        public System.Guid WebId { get; set; }

        [Key]
        [Column(Order = 1)]
        public System.Int64 FieldPId { get; set; }

        [Index]
        [Column(Order = 2)]
        public System.Guid FieldId { get; set; }

        /// <summary>
        /// Hashes "{WebPId}_{FieldPId}", e.g. web 3 and field 40 give "3_40", so the same field in
        /// two webs gives different values here.
        /// </summary>
        public long GetKeyHashCodeOfDb()
        {
            return string.Format("{0}_{1}", this.WebPId, this.FieldPId).GetHashCode();
        }

        public long GetKeyHashCodeOfServer()
        {
            return string.Format("{0}_{1}", this.WebId, this.FieldId).GetHashCode();
        }

        /// <summary>
        /// Copies both PIds from the older row through direct casts, which throw
        /// InvalidCastException for any other IKeyOper type.
        /// </summary>
        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.WebPId = ((ArcWebAvailableFieldCollection)oldObj).WebPId;
            this.FieldPId = ((ArcWebAvailableFieldCollection)oldObj).FieldPId;
        }
    }
}
