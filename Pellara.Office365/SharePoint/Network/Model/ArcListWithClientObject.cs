/*
 * Wraps a SharePoint client List as an IArcList. Each property except PID is read from the wrapped
 * list whenever it is accessed, so the client context must already have loaded those list
 * properties. PID is the only value stored on the wrapper itself.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;

using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcListWithClientObject : ClientObjectBase<List>, IArcList, IClientObject
    {
        private List _list = null;

        public ArcListWithClientObject(List clientObject) : base(clientObject)
        {
            _list = clientObject;
        }

        public long PID
        {
            get;set;
        }

        public Guid Id
        {
            get { return _list.Id; }
        }

        /// <summary>
        /// This reads ParentWeb.Id with no validity check, so the list's ParentWeb must have been
        /// loaded first.
        /// </summary>
        public Guid ParentWebId
        {
            get { return _list.ParentWeb.Id; }
        }

        public string Title
        {
            get { return _list.Title; }
        }
        
        public int BaseTemplate
        {
            get { return _list.BaseTemplate; }
        }

        public string ParentWebUrl
        {
            get { return _list.ParentWebUrl; }
        }

        /// <summary>
        /// This joins the parent web URL with the list title, not the list's folder URL. ToString
        /// returns this value.
        /// </summary>
        public string ArcDisplayUrl
        {
            get { return UriEx.Combine(_list.ParentWebUrl, this.Title); }
        }

        public bool Hidden
        {
            get { return _list.Hidden; }
        }

        public int ItemCount
        {
            get { return _list.ItemCount; }
        }

        public bool EnableAttachment
        {
            get { return _list.EnableAttachments; ; }
        }

        public override string ToString()
        {
            return this.ArcDisplayUrl;

        }
    }
}
