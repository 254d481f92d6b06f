/*
 * Builds the site tree from the collected webs and lists, using display URLs to place nodes, and
 * indexes every resulting node by Guid. The constructors install CreateTreeByDisplayUrl as the
 * base class's CreateTree callback, so the tree and index exist only after DoProject has finished;
 * GetNode then looks nodes up.
 */
using Pellara.Office365.Concurrent;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Context;
using Pellara.Office365.SharePoint.CSOM.DataStruct;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class GetSiteTreeContractorWithDisplayUrl : GetSiteTreeContractor
    {
        /// <summary>
        /// Filled only after the tree is built; empty until then.
        /// </summary>
        private Dictionary<Guid, TreeNode<ClientObject, UriEx>> _guidToNodes = new Dictionary<Guid, TreeNode<ClientObject, UriEx>>();

        
        public GetSiteTreeContractorWithDisplayUrl(String userName, String password, String siteUrl) : base(userName, password, siteUrl)
        {
            CreateTree = CreateTreeByDisplayUrl;
        }

        public GetSiteTreeContractorWithDisplayUrl(string userName, string password, string siteUrl, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype) : base(userName, password, siteUrl, clientid, tenantid, certificatepath, certificatepassword, authtype)
        {
            CreateTree = CreateTreeByDisplayUrl;
        }

        private void CreateTreeByDisplayUrl(Dictionary<Guid, ClientObject> objInfos, Web rootSite)
        {


            // The root node wraps the root web; the two delegates compute a node's display URL
            // with the flag set to true or false, which the tree uses to place nodes.
            SiteTree = new Tree<ClientObject, UriEx>((treeData) => { return SharePointTreeNodeDataWithDisplayUrl.GetDisplayUrl(treeData, true); },
                (treeData) => { return SharePointTreeNodeDataWithDisplayUrl.GetDisplayUrl(treeData, false); }, new SharePointTreeNodeDataWithDisplayUrl(rootSite));

            foreach (var i in objInfos)
            {
                // The root web already sits at the tree's root, so it is not added again.
                if (i.Key != rootSite.Id)
                {
                    SiteTree.AddNode(i.Value, -1);
                }
            }
            // UpdateComplete is called after every node is added and before walking the tree.
            SiteTree.UpdateComplete();

            // Every node, the root included, is indexed by its Id; a repeated Id overwrites the
            // earlier entry instead of throwing.
            SiteTree.DFS((node, level) =>
            {
                if (node.Data is Web)
                {
                    var web = node.Data as Web;
                    _guidToNodes[web.Id] = node;
                }
                else if (node.Data is List)
                {
                    var list = node.Data as List;
                    _guidToNodes[list.Id] = node;
                }
                else
                {
                    // Only Web and List nodes are expected; any other node type aborts tree
                    // creation.
                    throw new NotSupportedException();
                }

            });

        }

        /// <summary>
        /// Returns null for an unknown Guid, and also before the tree has been built.
        /// </summary>
        public TreeNode<ClientObject, UriEx> GetNode(Guid guid)
        {
            TreeNode<ClientObject, UriEx> node;
            if (_guidToNodes.TryGetValue(guid, out node))
            {
                return node;
            }
            return null; 
        }
    }
}
