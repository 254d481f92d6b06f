/*
 * Builds, from a SharePoint site tree and a list of chosen GUIDs, a second tree keyed by GUID that
 * records how each web or list relates to the selection. Each chosen item found through the tree
 * contractor is added as DirectSelect, every descendant below it as ItsParentSelected, and every
 * ancestor short of the root as ItsChildSelected; a node whose own GUID was chosen stays
 * DirectSelect however it is reached. The constructor does all the building and ends with
 * UpdateComplete, after which GetSelectType looks objects up and answers UnSelect for anything not
 * in the tree.
 */
using System;
using System.Linq;
using Pellara.Office365.Exchange.Util;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.CSOM.DataStruct;
using System.Collections.Generic;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class SelectItemWithDisplayUrlForGetUser
    {
        private Tree<ClientObjectSelectNode, Guid> SelectedSiteTree;
        private GetSiteTreeContractorWithDisplayUrl _treeContractor;
        /// <summary>
        /// GUIDs of every chosen item, checked by AddNodeToNewTree so a chosen item reached as
        /// another item's child or parent still gets DirectSelect.
        /// </summary>
        private HashSet<Guid> _selectUrlGuids;
        public SelectItemWithDisplayUrlForGetUser(Tree<ClientObject, UriEx> siteTree, GetSiteTreeContractorWithDisplayUrl treeContract, List<UrlAndGuid> displayUrls)
        {
            _treeContractor = treeContract;
            // select tree has only root node
            SelectedSiteTree = new Tree<ClientObjectSelectNode, Guid>(obj => SharePointTreeNodeDataWithGuid.GetGuid(obj.ClientObj, true), obj => SharePointTreeNodeDataWithGuid.GetGuid(obj.ClientObj, false), new TreeNode<ClientObjectSelectNode, Guid>()
            {
                Data = new ClientObjectSelectNode()
                {
                    ClientObj = siteTree.Root.Data,
                    // if it selectd, must be parent is selected
                    SelectType = SelectType.ItsChildSelected
                },
                // Guid can't generate by root data, so use this method to generate.
                Key = SharePointTreeNodeDataWithGuid.GetGuid(siteTree.Root.Data, false)
            });
            _selectUrlGuids = new HashSet<Guid>(displayUrls.Select(m => m.Guid));
            foreach (var displayPath in displayUrls)
            {
                // The lookup goes through the contractor by GUID, not through siteTree; an unknown
                // GUID is logged and skipped so the remaining chosen items are still processed.
                var node = _treeContractor.GetNode(displayPath.Guid);
                if (node == null)
                {
                    LogFactory.LogInstance.WriteLog(Log.LogLevel.Error, $"{displayPath.Guid} can't find in SharePoint.");
                    continue;
                }
                var newCreatenode = AddNodeToNewTree(node.Data, SelectType.DirectSelect, node, siteTree);
                // to be sure, modify type
                newCreatenode.Data.SelectType = SelectType.DirectSelect;
                // add self's child
                AddChildNodeToNewTree(newCreatenode, node, siteTree, SelectedSiteTree);
                // add parent
                AddParentsToNewTree(newCreatenode, node, siteTree, SelectedSiteTree);
            }

            SelectedSiteTree.UpdateComplete();
        }

        /// <summary>
        /// Wraps obj in a select node, adds it to the selection tree, then fetches it back by its
        /// own GUID. The selectType argument applies only when that GUID is not among the chosen
        /// ones; for example, a list reached as a child of a chosen web gets ItsParentSelected, but
        /// DirectSelect if the list's own GUID was also chosen.
        /// </summary>
        private TreeNode<ClientObjectSelectNode, Guid> AddNodeToNewTree(ClientObject obj, SelectType selectType, TreeNode<ClientObject, UriEx> currentNodeInOtherTree, Tree<ClientObject, UriEx> otherTree)
        {
            var guid = SharePointTreeNodeDataWithGuid.GetGuid(obj, false);

            // add node
            SelectType newSelectType =
                _selectUrlGuids.Contains(guid) ?
                    SelectType.DirectSelect :
                    // is parent is child selected
                    selectType;

            var selectNode = new ClientObjectSelectNode()
            {
                ClientObj = obj,
                SelectType = newSelectType
            };

            SelectedSiteTree.AddNode(selectNode, -1);

            // is it exsit, if not means this node is disignate by web.
            return SelectedSiteTree.GetNode(guid);
        }

        private void AddChildNodeToNewTree(TreeNode<ClientObjectSelectNode, Guid> newNodeInCreateTree, TreeNode<ClientObject, UriEx> currentNodeInOtherTree, Tree<ClientObject, UriEx> otherTree, Tree<ClientObjectSelectNode, Guid> createTree)
        {
            // Visits every descendant of the source node through EnumerateDescendant, adding each
            // one as ItsParentSelected.
            TreeNode<ClientObject, UriEx>.EnumerateDescendant(currentNodeInOtherTree, childNodes =>
            {
                CollectionUtil.Enum_ForEach(childNodes, child =>
                {
                    AddNodeToNewTree(child.Data, SelectType.ItsParentSelected, child, otherTree);
                });
            });

        }

        private void AddParentsToNewTree(TreeNode<ClientObjectSelectNode, Guid> newNodeInCreateTree, TreeNode<ClientObject, UriEx> currentNodeInOtherTree, Tree<ClientObject, UriEx> otherTree, Tree<ClientObjectSelectNode, Guid> createTree)
        {
            // Ancestors of the source node's data in the source tree; null means none and nothing
            // is added, and the root is skipped because the constructor already placed it.
            var parents = otherTree.GetParents(currentNodeInOtherTree.Data, false);
            if (parents != null)
            {
                foreach (var currentParentNodeInOtherTree in parents)
                {
                    if (currentParentNodeInOtherTree == otherTree.Root)
                    {
                        continue;
                    }
                    AddNodeToNewTree(currentParentNodeInOtherTree.Data, SelectType.ItsChildSelected, currentNodeInOtherTree, otherTree);
                }

            }
        }

        /// <summary>
        /// Looks the web up by its GUID; a web outside every selected branch and its ancestors
        /// returns UnSelect.
        /// </summary>
        public SelectType GetSelectType(Web web)
        {
            var nodeInTree = SelectedSiteTree.GetNode(SharePointTreeNodeDataWithGuid.GetGuid(web, false));
            if (nodeInTree == null)
            {
                return SelectType.UnSelect;
            }

            return nodeInTree.Data.SelectType;
        }

        /// <summary>
        /// Only the list's GUID is used for the lookup; the web argument takes no part in it.
        /// </summary>
        public SelectType GetSelectType(Web web, List list)
        {
            var nodeInTree = SelectedSiteTree.GetNode(SharePointTreeNodeDataWithGuid.GetGuid(list, false));
            if (nodeInTree == null)
            {
                return SelectType.UnSelect;
            }

            return nodeInTree.Data.SelectType;
        }
    }

    /// <summary>
    /// Pairs a SharePoint client object with its selection state inside the selection tree.
    /// </summary>
    public class ClientObjectSelectNode
    {
        public ClientObject ClientObj { get; set; }
        public SelectType SelectType { get; set; }
    }

    public static class SelectTypeUtil
    {
        /// <summary>
        /// Return two types max value.
        /// </summary>
        /// <param name="oldSelectType"></param>
        /// <param name="newSelectType"></param>
        /// <returns></returns>
        public static SelectType GetSelectTypeResult(this SelectType oldSelectType, SelectType newSelectType)
        {
            // Compares the underlying integer values, so the result follows the SelectType
            // declaration order; for example, values 1 and 3 give the member whose value is 3.
            return (SelectType)Math.Max((int)oldSelectType, (int)newSelectType);
        }
    }
}
