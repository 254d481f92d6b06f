/*
 * Sets up a site-walking template whose webs, lists and list items are loaded through three helper
 * objects, with the per-web and per-list actions cleared. That leaves each loaded list-item
 * collection as the only place work is done. The overrides return no site tree and reuse the base
 * class's credential or certificate constructors.
 */
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;


namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class GetModifiedUserContractor : GetUserContractor
    {
        public Dictionary<int, User> AllUsers = new Dictionary<int, User>();

        /// <summary>
        /// The three helpers are shared by every delegate created below, so all loads for one
        /// instance go through the same objects.
        /// </summary>
        private WebBusinessDefault webBusiness = new WebBusinessDefault();
        private ListCollectionBusinessDefault listBusiness = new ListCollectionBusinessDefault();
        private ListItemCollectionModifiedByBusinessDefault listItemBusiness = new ListItemCollectionModifiedByBusinessDefault();
        public GetModifiedUserContractor(string userName, string password, string siteUrl) : base(userName, password, siteUrl) { }

        public GetModifiedUserContractor(string userName, string password, string siteUrl, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype) : base(userName, password, siteUrl, clientid, tenantid, certificatepath, certificatepassword, authtype) { }

        protected override GetSiteTreeContractor DoGetTree()
        {
            //nonsense to get site tree during getting IDs
            return null;
        }

        protected override void SetSiteTemplateProperties(EnumSiteTemplate template)
        {
            // The base call must come first, because the nulls and delegates assigned next replace
            // whatever it set.
            base.SetSiteTemplateProperties(template);
            template.ActionForWeb = null;
            template.ActionForList = null;

            // Each loader casts the UriEx to string before passing it to its helper.
            template.FuncLoadWeb = delegate (UriEx url)
            {
                return webBusiness.LoadClientObject((string)url);
            };
            template.FuncLoadList = delegate (UriEx url)
            {
                return listBusiness.LoadClientObjectCollection((string)url);
            };

            template.FuncLoadListItem = delegate (Web web, List list, UriEx url)
            {
                return listItemBusiness.LoadClientObjectCollection((string)url, list, web);
            };
            // Only list-item collections get an action, and each loaded batch is handed to
            // listItemBusiness.
            template.ActionForListItemCollection = delegate (Web web, List list, IEnumerable<ListItem> listItems)
            {
                listItemBusiness.BusinessForClientObjectCollection(listItems);
            };

            //LOAD ALL LISTS TO COLLECT ALL LIST USERS
            template.IsLoadList = true;
            //LOAD ALL LIST ITEMS TO COLLECT ALL LIST ITEM USERS
            template.IsLoadListItem = true;

        }
    }

}
