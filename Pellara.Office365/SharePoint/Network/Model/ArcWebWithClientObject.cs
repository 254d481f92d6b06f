/*
 * Wraps a SharePoint client Web as an IArcWeb. Title, Url and the ids are read from the wrapped
 * web whenever they are accessed. PID is the only value stored on the wrapper.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Utils;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcWebWithClientObject : ClientObjectBase<Web>, IArcWeb, IClientObject
    {
        private readonly Web _web = null;

        public ArcWebWithClientObject(Web clientObject) : base(clientObject)
        {
            _web = clientObject;
        }

        public long PID
        {
            get; set;
        }

        public Guid Id
        {
            get { return _web.Id; }
        }

        public Guid ParentWebId
        {
            // If IsClientObjectValid rejects the parent web, this returns Guid.Empty instead of
            // throwing on Id. Callers must read Guid.Empty as "no usable parent".
            get {
                if (_web.ParentWeb.IsClientObjectValid())
                    return _web.ParentWeb.Id;
                else
                    return Guid.Empty;
            }
        }

        public string Title
        {
            get { return _web.Title; }
        }

        public string Url
        {
            get { return _web.Url; }
        }

        public override string ToString()
        {
            return this.Url;

        }
    }
}
