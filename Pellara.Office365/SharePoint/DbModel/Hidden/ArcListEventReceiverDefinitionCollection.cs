using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This is the settings for listitem as a event receiver that to leave a footprint of this listitem define for web client.
    /// 这是一个设置，作为一个事件发送者，留下一个对Web端客户接口的列表项的足迹
    /// </summary>
    [Table("ArcListEventReceiverDefinitionCollection")]
    public class ArcListEventReceiverDefinitionCollection
    {
        /// <summary>
        /// The LIstId to foreign key for own of list of this list event.
        /// </summary>
        [Key]
        public Guid ListId { get; set; }

        /// <summary>
        /// The List Receiver to foreign key for receiver of any action which to be taken on the list.
        /// </summary>
        [Key]
        public Guid ReceiverId { get; set; }
    }
}
