using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This is a third level of View element bbrowser level for file which focus on client view params which would effect by parent things to controll the metadata view in portal side.
    /// </summary>
    [Table("ArcFileEffectiveInformationRightsManagementSettings")]
    public class ArcFileEffectiveInformationRightsManagementSettings : ArcEffectiveInformationRightsManagementSettings
    {
        /// <summary>
        /// This is a foreign key which associated with file id.
        /// </summary>
        public Guid FileId { get; set; }
    }

    /// <summary>
    /// Effective information to do businesses for file of SP.
    /// 为SP的文件计算资源访问权限针对业务相关的类
    /// </summary>
    public class ArcEffectiveInformationRightsManagementSettings
    {
        /// <summary>
        /// The RMS enabled flag for this file.
        /// 是否对文件采用RMS保护的标识。
        /// </summary>
        public bool IrmEnabled { get; set; }

        /// <summary>
        /// Whether to enable document browser online access by not download to do current business.
        /// 是否允许文件浏览者通过在线业务操作
        /// </summary>
        public bool EnableDocumentBrowserPublishingView { get; set; }

        /// <summary>
        /// Whether to allow print.
        /// 是否允许文件打印
        /// </summary>
        public bool AllowPrint { get; set; }

        /// <summary>
        /// Whether to allow copy.
        /// 是否允许文件拷贝
        /// </summary>
        public bool AllowWriteCopy { get; set; }

        /// <summary>
        /// Whether to allow browse.
        /// 是否允许浏览
        /// </summary>
        public bool AllowScript { get; set; }

        /// <summary>
        /// Whether to allow browse.
        /// 是否允许浏览
        /// </summary>
        public bool DisableDocumentBrowserView { get; set; }

        /// <summary>
        /// Template identity associated the policy which defined the group.
        /// 策略模板的Id已经关联定义对应组
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// The policy title for policy name
        /// 策略的名字
        /// </summary>
        public string PolicyTitle { get; set; }

        /// <summary>
        /// The description for policy to explain policy.
        /// 策略名字解释
        /// </summary>
        public string PolicyDescription { get; set; }

        /// <summary>
        /// Automatic expired document access when to enable.
        /// </summary>
        public bool EnableDocumentAccessExpire { get; set; }

        /// <summary>
        /// Automatic cached license expired by days when to enable.
        /// </summary>
        public bool EnableLicenseCacheExpire { get; set; }

        /// <summary>
        /// The expired days for document access expire rule.
        /// </summary>
        public int DocumentAccessExpireDays { get; set; }

        /// <summary>
        /// The expired data by specific date for document global access range.
        /// </summary>
        public DateTime DocumentLibraryProtectionExpireDate { get; set; }

        /// <summary>
        /// The source of the setting value.
        /// </summary>
        public int SettingSource { get; set; }

        /// <summary>
        /// Like every member of this base class, this becomes a column of the derived
        /// ArcFileEffectiveInformationRightsManagementSettings table, since the base class has no
        /// Table attribute of its own. As a non-nullable bool, an unset value saves as false, and
        /// an unset DocumentLibraryProtectionExpireDate saves as DateTime.MinValue, so "not set"
        /// cannot be told apart from an explicit value.
        /// </summary>
        public bool EnableGroupProtection { get; set; }

        /// <summary>
        /// The group name which defined in settings in policytemplate.Xml which allow enable which default is blank
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// The cached license on destop expired by number of days
        /// </summary>
        public int LicenseCacheExpireDays { get; set; }
    }
}
