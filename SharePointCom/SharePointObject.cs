using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Pellara.Office365.SharePoint.Util;

namespace SharePointCom
{
    /// <summary>
    /// One node of a SharePoint tree as the agent sees it (a site, a sub site, a list, a folder or an item), and one item
    /// of a selection the agent hands back for a backup or a restore.
    /// Url and ParentSiteUrl are JSON: when browsing the site for a backup, Url is a UrlAndGuid and ParentSiteUrl the ids of
    /// the parents; when browsing a backup for a restore ("_RB"), Url is a TypeAndPID and ParentSiteUrl the
    /// TypeAndPIDs of the parents, as in SelectItemForUrl. A site found on the tenant has its plain url.
    /// Type is a DisplayItemType as a number; SiteUrlType the site type the site was found with.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("25518bcc-6a2c-461d-8262-e120cad04366")]
    [ProgId("SharePointCom.SharePointObject")]
    public class SharePointObject
    {
        public string Url { get; set; }

        public string ParentSiteUrl { get; set; }

        public string Title { get; set; }

        public string Type { get; set; }

        public string SiteUrlType { get; set; }

        [ComVisible(false)]
        public void SetUrl(UrlAndGuid url)
        {
            // Null clears Url, and GetUrl then returns Guid.Empty.
            Url = url == null ? null : url.Serialize();
        }

        /// <summary>
        /// the id of the object (for a selection to back up), and the url of its site collection.
        /// </summary>
        public Guid GetUrl(out string rootSiteUrl)
        {
            // An object without a url gives Guid.Empty and a null rootSiteUrl.
            if (string.IsNullOrEmpty(Url))
            {
                rootSiteUrl = null;
                return Guid.Empty;
            }
            // Expects the form SetUrl writes. A TypeAndPID written by SetUrl_RB, or a plain site
            // url, is not that form.
            UrlAndGuid url = UrlAndGuid.Deserialize(Url);
            rootSiteUrl = url.RootUrl;
            return url.Guid;
        }

        [ComVisible(false)]
        public void SetParentSiteUrl(List<Guid> parentIds)
        {
            // The ids are stored as a JSON array in the order given. Null clears ParentSiteUrl.
            ParentSiteUrl = parentIds == null ? null : JsonConvert.SerializeObject(parentIds);
        }

        public string GetParentSiteUrl()
        {
            // Returned as stored: the JSON text, not the ids.
            return ParentSiteUrl;
        }

        [ComVisible(false)]
        public void SetUrl_RB(TypeAndPID url)
        {
            Url = url == null ? null : TypeAndPID.Serialize_One(url);
        }

        [ComVisible(false)]
        public TypeAndPID GetUrl_RB()
        {
            return string.IsNullOrEmpty(Url) ? null : TypeAndPID.Deserialize_One(Url);
        }

        [ComVisible(false)]
        public void SetParentSiteUrl_RB(List<TypeAndPID> parents)
        {
            // Null is stored as an empty list, so GetParentSiteUrl_RB reads it back as empty,
            // never null.
            ParentSiteUrl = TypeAndPID.Serialize(parents ?? new List<TypeAndPID>(0));
        }

        /// <summary>
        /// the TypeAndPIDs of the parents, from the site collection down; none for a root.
        /// </summary>
        [ComVisible(false)]
        public List<TypeAndPID> GetParentSiteUrl_RB()
        {
            if (string.IsNullOrEmpty(ParentSiteUrl))
            {
                return new List<TypeAndPID>(0);
            }
            // Text that deserializes to null also gives an empty list, so callers never get null.
            return TypeAndPID.Deserialize(ParentSiteUrl) ?? new List<TypeAndPID>(0);
        }

        /// <summary>
        /// the object as JSON, for the log.
        /// </summary>
        public string Serialize()
        {
            // Url and ParentSiteUrl are already JSON, so they come out as escaped strings inside
            // this JSON.
            return JsonConvert.SerializeObject(this);
        }
    }
}
