using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This is the information rights management settings of a list.
    /// 这是列表的信息权限管理设置
    /// </summary>
    [Table("ArcListInformationRightsManagementSettings")]
    public class ArcListInformationRightsManagementSettings : InformationRightsManagementSettings
    {
        /// <summary>
        /// The ListId of the list which owns these settings.
        /// LIstId来标记设置所属的list
        /// </summary>
        [Key]
        public Guid ListId { get; set; }

    }
    /// <summary>
    /// Base class with no Table attribute; its members become columns of
    /// ArcListInformationRightsManagementSettings, keyed by ListId alone, so each list has one
    /// settings row. Unlike the file-level classes it holds DocumentLibraryProtectionExpireDate but
    /// no IrmEnabled or SettingSource. That date is non-nullable, so an unset value saves as
    /// DateTime.MinValue.
    /// </summary>
    public class InformationRightsManagementSettings
    {    /// <summary>
        /// Whether to allow browse.
        /// 是否可以浏览
        /// </summary>
        public bool AllowScript { get; set; }

        /// <summary>
        /// Automatic cached license expired by days when to enable.
        /// 当允许的时候，自动通过许可证到期日期来缓存列表项文件。
        /// </summary>
        public bool EnableLicenseCacheExpire { get; set; }

        /// <summary>
        /// Whether to enable document browser online access by not download to do current business.
        /// 是否允许在线浏览文档Pubilishing查看当前业务
        /// </summary>
        public bool EnableDocumentBrowserPublishingView { get; set; }

        /// <summary>
        /// Whether to allow print.
        /// 是否可以打印
        /// </summary>
        public bool AllowPrint { get; set; }


        /// <summary>
        /// Whether to allow copy.
        /// 是否可以写入拷贝
        /// </summary>
        public bool AllowWriteCopy { get; set; }

        /// <summary>
        /// Whether to allow browse.
        /// 是否可以浏览
        /// </summary>
        public bool DisableDocumentBrowserView { get; set; }

        /// <summary>
        /// Template identity associated the policy which defined the group like group and user class.
        /// 模板可以关联定义列表参数类似分组或者是用户类风格
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// The policy title for policy name
        /// 指定的模板用户已经定经的策略或是参数属性标题
        /// </summary>
        public string PolicyTitle { get; set; }

        /// <summary>
        /// The description for policy to explain policy.
        /// 对强制定义的策略进行描述
        /// </summary>
        public string PolicyDescription { get; set; }

        /// <summary>
        /// Automatic expired document access when to enable.
        /// 是否允许文档访问超时设置
        /// </summary>
        public bool EnableDocumentAccessExpire { get; set; }

        /// <summary>
        /// The expired data by specific date for document global access range.
        /// 文档总体访问范围开始的过期时日期
        /// </summary>
        public DateTime DocumentLibraryProtectionExpireDate { get; set; }

        /// <summary>
        /// A non-nullable bool: unset saves as false, the same as disabled. GroupName is a separate
        /// column that this flag neither clears nor checks.
        /// </summary>
        public bool EnableGroupProtection { get; set; }

        /// <summary>
        /// The group name which defined in settings in policytemplate.Xml which allow enable which default is blank
        /// 允许启用的默认组名策略
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// The cached license on destop expired by number of days
        /// 缓存的许可证到期的天数
        /// </summary>
        public int LicenseCacheExpireDays { get; set; }

        /// <summary>
        /// The expired days for document access expire rule.
        /// 文档访问过期的规则的失效天数
        /// </summary>
        public int DocumentAccessExpireDays { get; set; }
    }
}
