using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This scheme object implemented the ListCustomAction belongs to list, every instance of scheme object represent the list and ListCustomAction relation.
    /// A custom action defined on the current listitem instance.These custom actions typically are UI elements that link to client-side script.
    /// The list may include custom actions for web client browser on this listitem instance that each server control which is in charge of a specific Polariums way to arrage this.
    /// 翻译说明: 该脚本对象实现ListCustomAction列表，每个场面对象代表的列表和关系ListCustomAction实例。
    /// 自定义列表实例对当前的工作流动作，这些习惯行为一般由链接到客户端脚本的UI元素组成。
    /// 该清单可能包括自定义web客户端浏览器中针对服务器控制列表当前实例每个借阅工作流会自动将其按特定佳洁士方式排序
    /// </summary>
    [Table("ArcListCustomActionElementCollection")]
    public class ArcListCustomActionElementCollection
    {
        /// <summary>
        /// The list id to identify the current list item instance.
        /// </summary>
        [Key]
        public Guid ListId { get; set; }


        /// <summary>
        ///  The listcustomaction element index to identify the current list item instance for custom action element.
        /// </summary>
        [Key]
        public Guid ClientSideComponentId { get; set; }
    }

    /// <summary>
    /// The element for usercustomactioncollecation in a set to make things arranged.
    /// center项设置，使主题排布变化
    /// </summary>
    [Table("ArcCustomActionElement")]
    public class ArcCustomActionElement
    {
        /// <summary>
        /// Specifies the identifier for the client-side component bound to this ArcListItemUserCustomAction instance.
        //ArcListItemUserCustomAction实例 向客户端组件标识符指定在工作流装订。
        /// </summary>
        [Key]
        public Guid ClientSideComponentId { get; set; }

        /// <summary>
        /// Specifies a ClientSideComponentProperties which is the client-side component that is used to host the ArcListCustomActionElement.
        /// 指定ClientSideComponentProperties是客户端组件，其中包括一个实体定义的属性。
        /// </summary>
        public string ClientSideComponentProperties { get; set; }

        /// <summary>
        /// Gets or sets the value in the command UI element for the client-side customization.
        /// 获取或设置指定的命令UI的客户端定制元素的值。
        /// </summary>
        public string CommandUIExtension { get; set; }

        /// <summary>
        /// Gets or sets the value in the Enabled Script element of the List-scoped user custom action.
        /// 获取或设置ListCustomAction启用沙盒元素的值。
        /// </summary>
        public string EnabledScript { get; set; }

        /// <summary>
        /// Gets or sets the image URL for the ListCustomAction.
        /// 获取或设置ListCustomAction的图像URL
        /// </summary>
        public string ImageUrl { get; set; }

        /// <summary>
        /// Gets or sets the value in the location element of the ListCustomAction.此值通常指定HTML元素的位置。
        /// 获取或设置值ListCustomAction的位置元素。这个值通常指定HTML元素的位置。
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Specifies a string value that identifies the location for a server- or client-side script registration described by the ListCustomAction object.
        /// RegistrationId的关联性RegistrationType确定值是什么。例如，如果RegistrationType = 4，那么RegistrationID将关联脚本链接的名称。
        /// 指定字符串值，该值由ListCustomAction对象标识对应服务器端或客户端脚本注册的位置。
        /// RegistrationId的关联的RegistrationType 指定值。举例来说，如果RegistrationType = 4，然后RegistrationId将关联脚本链接的名称。
        /// </summary>
        public string RegistrationId { get; set; }

        /// <summary>
        /// Specifies an integer value the location for a server or client-side script registration described by the ListCustomAction object.
        /// RegistrationID是实际地点的标识符，该整数值确定字符串是什么。
        /// 指定整数对应服务器端或客户端脚本注册位置对应的ListCustomAction对象描述。
        /// RegistrationId的关联值的RegistrationType命名实际处的标识符，该整数值指定了字符串。
        /// </summary>
        public int RegistrationType { get; set; }


        /// <summary>
        /// Gets or sets the value in the RequireSiteAdministrator element for the ListCustomAction. Value can be defined the Users have this permission for specific locatin.
        /// 获取或设置ListCustomAction的RequireSiteAdministrator元素的值。可定义用户具有特定地位这种性质的角色。
        /// </summary>
        public bool RequireSiteAdministrator { get; set; }

        /// <summary>
        /// Gets or sets the value in the Description element of the ListCustomAction.
        /// 获取ListCustomAction的属性描述
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the value in the script element of the ListCustomAction version of the URL argument. This tells the UI component (usually a button) referenced by this CustomAction where to go (i.e. "javascript:alert('foo').
        /// 指定该局自定义动作元素的URL参数的字符串。这告诉CustomAction所提到的正式组成元素告诉向导告诉去哪里（如。javascript：alert（'foo'））。
        /// </summary>
        public string UrlAction { get; set; }
    }
}
