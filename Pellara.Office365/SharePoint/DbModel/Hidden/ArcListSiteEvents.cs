using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.DbModel.Hidden;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This scheme object implemented the SiteEventReceiverCollection belongs to web, every instance of scheme object represent the site and SiteEventReceiver relation.
    /// This is the settings for site items as a event receiver that to leave a footprint of this site define for web client.
    /// 这是一个设置，作为一个事件发送者，留下一个对Web端客户接口的集合项足迹向网站定义前支持的变化项
    /// </summary>
    [Table("ArcSiteEventReceiverCollection")]
    public class ArcSiteEventReceiverCollection
    {
        /// <summary>
        /// The Site Id to foreign key for own of list of this site event.
        /// 指定的ID对象是关联到列表的事件站点对象所有者
        /// </summary>
        [Key]
        public Guid SiteId { get; set; }

        /// <summary>
        /// The Site Receiver to foreign key for receiver of any action which to be taken on the list.
        /// 站点指定的ID对象是来自收据关联列表行为的投诉接收方
        /// </summary>
        [Key]
        public Guid ReceiverId { get; set; }
    }
}
