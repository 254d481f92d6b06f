/*
 * Wraps a SharePoint Web or List as a tree node whose Key identifies it, in two flavours: one
 * keyed by a display URL and one keyed by a Guid. Each flavour passes key functions to the shared
 * base constructor, which stores the object as Data and computes Key from the self-id function.
 * The keys come from properties that must already be loaded, and any other ClientObject type
 * raises NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.CSOM.DataStruct
{
    public class SharepointTreeNodeData<T> : Exchange.Util.TreeNode<Microsoft.SharePoint.Client.ClientObject, T>
    {
        public SharepointTreeNodeData(ClientObject obj,
            Func<ClientObject, T> funcGetParentId,
            Func<ClientObject, T> funcGetSelfId)
        {
            this.Data = obj;
            // Key is computed once here, so every property the self-id function reads must be
            // loaded before construction.
            Key = funcGetSelfId(obj);
        }
    }

    public class SharePointTreeNodeDataWithDisplayUrl : SharepointTreeNodeData<UriEx>
    {
        public SharePointTreeNodeDataWithDisplayUrl(ClientObject obj)
            : base(obj,
            (clientObj) => (UriEx)GetDisplayUrl(clientObj, true),
            (clientObj) => (UriEx)GetDisplayUrl(clientObj, false)
            )
        { }


        public static string GetWebParentWebUrl(Web web, WebInformation parentWeb)
        {
            string parentWebUrl = string.Empty;
            try
            {
                parentWebUrl = parentWeb.ServerRelativeUrl;
                // Stripping the server-relative path from the absolute Url leaves the server
                // prefix. For example, Url "srv/sites/a/b" with ServerRelativeUrl "/sites/a/b"
                // leaves "srv", and a parent path "/sites/a" gives "srv/sites/a".
                var serverWeb = web.Url.Replace(web.ServerRelativeUrl, "");
                return string.Format("{0}{1}",
                    serverWeb,
                    parentWebUrl
                    );
            }
            catch (Exception exp)
            {
                // Reading the parent failed; if the server reports no parent object, an empty
                // string becomes the parent key of a web without a parent, and any other failure
                // is rethrown as NotSupportedException that wraps the original exception.
                if (parentWeb.ServerObjectIsNull.HasValue
                    && parentWeb.ServerObjectIsNull.Value)
                {
                    return string.Empty;
                }
                throw new NotSupportedException("Not support.", exp);
            }
        }

        public static string GetListParentWebUrl(List list)
        {
            return GetDisplayUrl(list.ParentWeb, false);
        }

        public static string GetListDisplayUrl(List list)
        {
            // For example, RootFolder.Name "Docs" on a parent web whose Url is "srv/sites/a" gives
            // "srv/sites/a/Docs".
            return string.Format("{0}/{1}",
                GetListParentWebUrl(list),
                list.RootFolder.Name
                );
        }

        public static string GetDisplayUrl(ClientObject clientObj, bool isGetParent)
        {
            Web web = clientObj as Web;
            if (web != null)
            {
                return isGetParent ? GetWebParentWebUrl(web, web.ParentWeb) : web.Url;
            }

            List list = clientObj as List;
            if (list != null)
            {
                return isGetParent ? GetListParentWebUrl(list) : GetListDisplayUrl(list);
            }

            // Any type other than Web or List ends here; a null clientObj also reaches this line
            // and fails with a NullReferenceException on GetType.
            throw new NotSupportedException(string.Format("not support type {0}.", clientObj.GetType().FullName));
        }
    }

    public class SharePointTreeNodeDataWithGuid : SharepointTreeNodeData<Guid>
    {
        public static Guid GetWebParentWebGuid(Web web, WebInformation parentWeb)
        {
            try
            {
                return parentWeb.Id;
            }
            catch (Exception exp)
            {
                if (parentWeb.ServerObjectIsNull.HasValue
                    && parentWeb.ServerObjectIsNull.Value)
                {
                    // Guid.Empty marks a web with no parent, matching the empty-string parent key
                    // of the URL flavour.
                    return Guid.Empty;
                }
                throw new NotSupportedException("Not support.", exp);
            }
        }

        public static Guid GetGuid(ClientObject clientObj, bool isGetParent)
        {
            Web web = clientObj as Web;
            if (web != null)
            {
                return isGetParent ? GetWebParentWebGuid(web, web.ParentWeb) : web.Id;
            }

            List list = clientObj as List;
            if (list != null)
            {
                // For a list, the parent key is the containing web's Id, read directly with no
                // ServerObjectIsNull handling.
                return isGetParent ? list.ParentWeb.Id : list.Id;
            }

            throw new NotSupportedException(string.Format("not support type {0}.", clientObj.GetType().FullName));
        }

        public SharePointTreeNodeDataWithGuid(ClientObject clientObj)
            : base(clientObj,
            (obj) => GetGuid(obj, true),
            (obj) => GetGuid(obj, false)
            )
        { }
    }
}
