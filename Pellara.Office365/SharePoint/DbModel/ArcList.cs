using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A list of a web (web catalog). PID is given by the application.
    /// </summary>
    [Table("ArcList")]
    public class ArcList : IKey, IClientObject, IKeyOper, ISetIncrementUniqueId
    {
        [Key]
        public long PID { get; set; }

        [Index]
        public Guid Id { get; set; }

        public Guid ParentWebId { get; set; }

        public long ParentWebPId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public int BaseTemplate { get; set; }

        public int BaseType { get; set; }

        public Guid TemplateFeatureId { get; set; }

        public int TemplateFeaturePId { get; set; }

        public bool Hidden { get; set; }

        public int ItemCount { get; set; }

        public DateTime Created { get; set; }

        public DateTime LastItemModifiedDate { get; set; }

        public DateTime LastItemUserModifiedDate { get; set; }

        public DateTime LastItemDeletedDate { get; set; }

        public string CurrentChangeToken { get; set; }

        public string ContentTypeOrder { get; set; }

        public bool HasUniqueRoleAssignments { get; set; }

        public string DefaultViewUrl { get; set; }

        public Guid DefaultViewId { get; set; }

        public string DecodedDefaultViewPath { get; set; }

        public string DefaultDisplayFormUrl { get; set; }

        public string DefaultEditFormUrl { get; set; }

        public string DefaultNewFormUrl { get; set; }

        public bool DefaultItemOpenUseListSetting { get; set; }

        public Guid DefaultContentApprovalWorkflowId { get; set; }

        public bool IrmReject { get; set; }

        public bool IrmExpire { get; set; }

        public bool IrmEnabled { get; set; }

        public string ImageUrl { get; set; }

        public string DecodedImagePath { get; set; }

        public bool HasExternalDataSource { get; set; }

        public string DataSource { get; set; }

        public bool ForceCheckout { get; set; }

        public bool FileSavePostProcessingEnabled { get; set; }

        public bool ExemptFromBlockDownloadOfNonViewableFiles { get; set; }

        public string EntityTypeName { get; set; }

        public bool EnableVersioning { get; set; }

        public bool EnableModeration { get; set; }

        public bool EnableMinorVersions { get; set; }

        public bool EnableFolderCreation { get; set; }

        public bool EnableAttachments { get; set; }

        public bool EnableAssignToEmail { get; set; }

        public int DraftVersionVisibility { get; set; }

        public string DocumentTemplateUrl { get; set; }

        public string Direction { get; set; }

        public bool IsApplicationList { get; set; }

        public bool IsCatalog { get; set; }

        public bool IsPrivate { get; set; }

        public bool IsSiteAssetsLibrary { get; set; }

        public bool IsSystemList { get; set; }

        public string ValidationMessage { get; set; }

        public string ValidationFormula { get; set; }

        public bool ServerTemplateCanCreateFolders { get; set; }

        public string SchemaXml { get; set; }

        public Guid RootFolderId { get; set; }

        public string RootFolderServerRelativeUrl { get; set; }

        public string RootFolderName { get; set; }

        public int ReadSecurity { get; set; }

        public int WriteSecurity { get; set; }

        public bool ParserDisabled { get; set; }

        public int PageRenderType { get; set; }

        public bool OnQuickLaunch { get; set; }

        public bool NoCrawl { get; set; }

        public bool MultipleDataList { get; set; }

        public int MajorWithMinorVersionsLimit { get; set; }

        public int MajorVersionLimit { get; set; }

        public string ListItemEntityTypeFullName { get; set; }

        public int ListExperienceOptions { get; set; }

        public bool AllowContentTypes { get; set; }

        public bool AllowDeletion { get; set; }

        public int BrowserFileHandling { get; set; }

        public bool ContentTypesEnabled { get; set; }

        public bool CrawlNonDefaultViews { get; set; }

        public long GetKeyHashCodeOfDb()
        {
            return this.PID;
        }

        public long GetKeyHashCodeOfServer()
        {
            return this.Id.GetHashCode();
        }

        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.PID = ((ArcList)oldObj).PID;
        }

        public void SetIncrementUniqueId(long incrementId)
        {
            this.PID = incrementId;
        }
    }
}
