using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;


namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This is a third level of View element bbrowser level for file.
    /// </summary>
    [Table("ArcFileInformationRightsManagementFileSettings")]
    public class ArcFileInformationRightsManagementFileSettings : ArcInformationRightsManagementFileSettings
    {
        /// <summary>
        /// This is a foreign key which associated with file id.
        /// </summary>
        public Guid FileId { get; set; }
    }

    /// <summary>
    /// The settings for file in library from sharepoint.
    /// </summary>
    public class ArcInformationRightsManagementFileSettings
    {
        /// <summary>
        /// Automatic cached license expired by days when to enable.
        /// </summary>
        public bool EnableLicenseCacheExpire { get; set; }

        /// <summary>
        /// Whether to enable document browser online access by not download to do current business.
        /// </summary>
        public bool EnableDocumentBrowserPublishingView { get; set; }

        /// <summary>
        /// Whether to allow print.
        /// </summary>
        public bool AllowPrint { get; set; }

        /// <summary>
        /// Whether to allow copy.
        /// </summary>
        public bool AllowWriteCopy { get; set; }

        /// <summary>
        /// Whether to allow browse.
        /// </summary>
        public bool AllowScript { get; set; }

        /// <summary>
        /// Whether to allow browse.
        /// </summary>
        public bool DisableDocumentBrowserView { get; set; }

        /// <summary>
        /// Template identity associated the policy which defined the group.
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// The policy title for policy name
        /// </summary>
        public string PolicyTitle { get; set; }

        /// <summary>
        /// The description for policy to explain policy.
        /// </summary>
        public string PolicyDescription { get; set; }

        /// <summary>
        /// Automatic expired document access when to enable.
        /// </summary>
        public bool EnableDocumentAccessExpire { get; set; }

        /// <summary>
        /// This property and its siblings become columns of the
        /// ArcFileInformationRightsManagementFileSettings table. Compared with
        /// ArcEffectiveInformationRightsManagementSettings, this class has no SettingSource or
        /// DocumentLibraryProtectionExpireDate, so copying values from the effective settings into
        /// this class drops those two. Non-nullable bools and ints save as false or 0 when unset.
        /// </summary>
        public bool EnableGroupProtection { get; set; }

        /// <summary>
        /// The group name which defined in settings in policytemplate.Xml which allow enable which default is blank
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Whether RMS protection is enabled for the file.
        /// </summary>
        public bool IrmEnabled { get; set; }

        /// <summary>
        /// The cached license on destop expired by number of days
        /// </summary>
        public int LicenseCacheExpireDays { get; set; }
        /// <summary>
        /// The expired days for document access expire rule.
        /// </summary>
        public int DocumentAccessExpireDays { get; set; }
    }
}
