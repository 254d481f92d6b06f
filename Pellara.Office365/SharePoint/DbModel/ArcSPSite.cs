/*
 * Maps a SharePoint site collection's settings to the ArcSite table as a flat record. Each record
 * is keyed by a database Int64 PID, with the server's Guid Id indexed for lookup. Unlike the web
 * and content type models, ArcSite has no IKeyOper methods, so matching and key reuse are not
 * defined on this class. ArcSiteUserCustomActions pairs site and custom action Guids and is marked
 * obsolete.
 */
namespace Pellara.Office365.SharePoint.DbModel
{
    using Pellara.Office365.Exchange.DbUtil;
    using Pellara.Office365.SharePoint.Db.DbModel;
    using Pellara.Office365.SharePoint.Model;
    using System;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.ComponentModel.DataAnnotations;

    [Table("ArcSite")]
    public class ArcSite : IKey, IClientObject
    {
        /// <summary>
        /// The database identity of the row; the server identity is the separate Guid Id below.
        /// </summary>
        [Key]
        public System.Int64 PID { get; set; }

        public System.String DecodedResourcePath { get; set; }

        public System.Int32 OwnerId { get; set; }

        public System.Boolean NeedsB2BUpgrade { get; set; }

        public System.UInt32 MaxItemsPerThrottledOperation { get; set; }

        public System.String LockIssue { get; set; }

        /// <summary>
        /// The indexed server Guid of the site, kept apart from PID so that a site can be looked up
        /// by either value.
        /// </summary>
        [Index]
        public System.Guid Id { get; set; }

        /// <summary>
        /// Related objects are stored as pairs, an Int32 PId column beside the server Guid, as in
        /// GroupPId/GroupId and RootWebPId/RootWebId.
        /// </summary>
        public System.Int32 GroupPId { get; set; }

        public System.Guid GroupId { get; set; }

        public System.String GeoLocation { get; set; }

        public System.String PrimaryUri { get; set; }

        public System.Boolean DisableFlows { get; set; }

        public System.Boolean DisableCompanyWideSharingLinks { get; set; }

        public System.Boolean DisableAppViews { get; set; }

        public System.String ComplianceAttribute { get; set; }

        public System.Int32 CompatibilityLevel { get; set; }

        public System.Boolean CommentsOnSitePagesDisabled { get; set; }

        public System.Boolean ExternalSharingTipsEnabled { get; set; }

        public System.Boolean ReadOnly { get; set; }

        public System.String RequiredDesignerVersion { get; set; }

        public System.String Url { get; set; }

        public System.Boolean Upgrading { get; set; }

        /// <summary>
        /// DateTime is not nullable here, so a row always holds a value; an unset property is
        /// stored as DateTime.MinValue, and the same applies to UpgradeReminderDate.
        /// </summary>
        public System.DateTime UpgradeScheduledDate { get; set; }

        public System.Boolean UpgradeScheduled { get; set; }

        public System.DateTime UpgradeReminderDate { get; set; }

        public System.Boolean UIVersionConfigurationEnabled { get; set; }

        public System.Boolean TrimAuditLog { get; set; }

        public System.String StatusBarText { get; set; }

        public System.String StatusBarLink { get; set; }

        public System.Boolean ShowUrlStructure { get; set; }

        public System.Boolean ShowPeoplePickerSuggestionsForGuestUsers { get; set; }

        public System.Boolean ShareByLinkEnabled { get; set; }

        public System.Boolean ShareByEmailEnabled { get; set; }

        public System.String ServerRelativeUrl { get; set; }

        public System.String DecodedServerRelativePath { get; set; }

        public System.Int32 SecondaryContactId { get; set; }

        public System.Int32 SandboxedCodeActivationCapability { get; set; }

        public System.Int32 RootWebPId { get; set; }

        public System.Guid RootWebId { get; set; }

        public System.String Classification { get; set; }

        public System.Boolean CanUpgrade { get; set; }

        public System.Int32 AuditLogTrimmingRetention { get; set; }

        public System.Int32 AuditFlags { get; set; }

        public System.Boolean AllowCreateDeclarativeWorkflow { get; set; }

        public System.Boolean AllowDesigner { get; set; }

        public System.Boolean AllowMasterPageEditing { get; set; }

        public System.Boolean AllowSaveDeclarativeWorkflowAsTemplate { get; set; }

        public System.Boolean AllowSavePublishDeclarativeWorkflow { get; set; }

        public System.Boolean AllowSelfServiceUpgrade { get; set; }

        public System.Boolean AllowRevertFromTemplate { get; set; }

        public System.Boolean AllowSelfServiceUpgradeEvaluation { get; set; }
    }

    /// <summary>
    /// Pairs a site Guid with a user custom action Guid, both declared as key properties; the class
    /// is marked Obsolete and has no key methods.
    /// </summary>
    [Table("ArcSiteUserCustomActions")]
    [Obsolete("Not support now")]
    public class ArcSiteUserCustomActions
    {
        [Key]
        public System.Guid SiteId { get; set; }

        [Key]
        public System.Guid UserCustomActionId { get; set; }
    }
}
