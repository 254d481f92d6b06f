/*
 * Enumerates a SharePoint site and its subsites, collecting each accepted web and list into one
 * Guid-keyed dictionary, then hands that dictionary and the root web to a pluggable tree builder.
 * DoProject runs EnumerableAllSites, which configures an EnumSiteTemplate with loader callbacks,
 * scope filters and collection callbacks, and starts the enumeration on the task manager. It then
 * waits for the queued work to finish and calls CreateTree. The task manager is disposed when
 * DoProject ends, whether or not enumeration succeeded.
 */
using Pellara.Office365.Concurrent;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.SharePoint.Context;
using Pellara.Office365.SharePoint.CSOM.DataStruct;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class GetSiteTreeContractor : Contractor
    {
        private UriEx _siteUrl;
        private string _userName;
        private string _password,_clientid, _certificatepath, _certificatepassword,_authtype,_tenantid;
        /// <summary>
        /// Webs and lists share this one map keyed by their Id, and callbacks fill it under a lock;
        /// Dictionary.Add throws if the same Id arrives twice.
        /// </summary>
        private Dictionary<Guid, ClientObject> WebSites = new Dictionary<Guid, ClientObject>();
        
        public GetSiteTreeContractor(String userName, String password, String siteUrl)
        {
            // Both constructors build the task manager with the configured tree-enumeration thread
            // count, so enumeration work runs in parallel.
            _taskManager = TaskManagerFactory.NewEnumSiteTreeTaskManager(CloudConfig.Instance.SharepointEnumSiteForTreeThreadCount, "GetTree","");
            _userName = userName;
            _password = password;
            _siteUrl = siteUrl;
        }

        public GetSiteTreeContractor(string userName, string password, string siteUrl, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
        {
            _taskManager = TaskManagerFactory.NewEnumSiteTreeTaskManager(CloudConfig.Instance.SharepointEnumSiteForTreeThreadCount, "GetTree", "");
            _userName = userName;
            _password = password;
            _siteUrl = siteUrl;            
            _clientid = clientid;
            _certificatepath = certificatepath;
            _certificatepassword = certificatepassword;
            _authtype = authtype;
            string[] parts = userName.Split(new char[] { '@' }, 2);
            _tenantid = string.IsNullOrEmpty(tenantid) && parts.Length > 1 ? parts[1] : tenantid;
        }


        public override void DoProject()
        {
            try
            {
                EnumerableAllSites();
            }
            finally
            {
                _taskManager.Dispose();
            }
        }





        public virtual Tree<ClientObject, UriEx> SiteTree { get; protected set; }

        /// <summary>
        /// Invoked only after all enumeration tasks finish, with the collected objects and the root
        /// web; if null, nothing is built.
        /// </summary>
        public Action<Dictionary<Guid, ClientObject>, Web> CreateTree{ get;  set; }

        private void EnumerableAllSites(UriEx siteUrl = null)
        {
            EnumSiteTemplate ret = null;
            try
            {
                ret = EnumerableSite(siteUrl);
            }
            finally
            {
                // This runs even if enumeration threw, so no task is still writing to WebSites
                // when the method leaves; an exception still propagates afterwards and CreateTree
                // is skipped.
                using (AutoResetEvent ar = new AutoResetEvent(false))
                {
                    _taskManager.SetFinishedWaitHandle(ar);
                    ar.WaitOne();
                }

            }
            if (CreateTree != null)
            {
                CreateTree(WebSites, ret.RootWeb);
            }
        }

        private EnumSiteTemplate EnumerableSite(UriEx siteUrl = null)
        {
            EnumSiteTemplate es = null;

            // Case-sensitive match; any other value, including the null left by the three-argument
            // constructor, uses the user name and password form.
            if(_authtype== "ClientCertificate")
            {
                es = new EnumSiteTemplate(_userName, _password, _taskManager,_clientid, _tenantid, _certificatepath, _certificatepassword, _authtype);
            }
            else
            {
                es = new EnumSiteTemplate(_userName, _password, _taskManager);
            }
            es.IsLoadList = true;

            es.FuncLoadWeb = (url) => { return ClientObjectLoaderFactory.Instance.QueryWebForTree(url); };
            es.ActionForWeb = web =>
                {
                    // The lock is held only for the Add; the empty using body just releases it.
                    using (WebSites.LockWhile(() =>
                    {
                        WebSites.Add(web.Id, web);
                    }))
                    {

                    }
                };
            es.FuncLoadList = url => { return ClientObjectLoaderFactory.Instance.QueryWebListsForTree(url); };
            es.ActionForList = (web, list) =>
                {
                    using (WebSites.LockWhile(() =>
                    {
                        WebSites.Add(list.Id, list);
                    }))
                    {

                    }
                };

            // A web is kept (returns false) only when its URL relates to the configured site URL
            // as Same, WebTail or WebHeadSlash; any other relation marks it invalid.
            es.FuncIsWebInvalid = (w,s) =>
            {
                var relation = UriEx.GetUrlRelationShipDetail(_siteUrl, w.Url);
                if (relation == UriEx.UrlRelationShipDetail.WebTail || relation == UriEx.UrlRelationShipDetail.WebHeadSlash || relation == UriEx.UrlRelationShipDetail.Same)
                {
                    return false;
                }
                return true;
            };
            // Lists are judged only by their parent web's URL, with the same three accepted
            // relations, so every list of a kept web is kept.
            es.FuncIsListInvalid = (w, ws, l, ls) => {
                var relation = UriEx.GetUrlRelationShipDetail(_siteUrl, w.Url);
                if (relation == UriEx.UrlRelationShipDetail.WebTail || relation == UriEx.UrlRelationShipDetail.WebHeadSlash || relation == UriEx.UrlRelationShipDetail.Same)
                {
                    return false;
                }
                return true;
            };
            // Without an argument the URL given to the constructor is enumerated.
            es.EnumerableSite(siteUrl == null? _siteUrl : siteUrl);
            return es;
        }
    }
}
