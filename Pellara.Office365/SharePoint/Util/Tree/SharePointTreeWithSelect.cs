/*
 * Builds a second tree that holds only the objects a selection touches, each tagged with why it is
 * included. For every selected id found in a SharePointTree, the object is added as DirectSelect,
 * its descendants as ItsParentSelected, and its ancestors below the source root as
 * ItsChildSelected. Any object that is itself in the selection is tagged DirectSelect, whatever
 * role it was added in. After building, the tree is completed and its webs and lists are counted.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Util.Tree
{
    /// <summary>
    /// 该树添加了一个 SelectType。
    /// </summary>
    public class SharePointTreeWithSelect : Tree<ClientObjectWithSelect, Guid>
    {
        /// <summary>
        /// Set by BuildTree and read by AddNodeToNewTree, so nodes can be added only during or
        /// after a BuildTree call.
        /// </summary>
        private SelectedItemCollection _selectedItems { get; set; }

        public SharePointTreeWithSelect(TreeNode<ClientObjectWithSelect, Guid> tempRootNode) :
            base(GetParentKey, GetSelfKey, tempRootNode)
        {
            ListCount = 0;
            WebCount = 0;
        }

        /// <summary>
        /// Wraps the source object with its SelectType, adds it, and then looks it up again, so the
        /// caller gets the node as stored in this tree.
        /// </summary>
        private TreeNode<ClientObjectWithSelect, Guid> AddNodeToNewTree(IClientObject obj, SelectType selectType, TreeNode<IClientObject, Guid> currentNodeInOtherTree)
        {
            var withSelectSelectType = _selectedItems.IsSelected(obj) ? SelectType.DirectSelect : selectType;       
            //如果 Tree1上的结点已经是 DirectSelect，那么直接使用该类型，否则使用当前类型。
            //这里设计的目的是因为：关系树上如果被选中的结点与层级树上的结点相同时，不会再次添加到关系树。
            ClientObjectWithSelect withSelect = new ClientObjectWithSelect()
            {
                ClientObject = obj,
                SelectType = withSelectSelectType
            };
            AddNode(withSelect, -1);
            return GetNode(withSelect);
        }

        private void AddChildNodeToNewTree(TreeNode<ClientObjectWithSelect, Guid> newNodeInCreateTree, TreeNode<IClientObject, Guid> currentNodeInOtherTree)
        {
            // Each node in every list that EnumerateDescendant passes to the callback is added as
            // ItsParentSelected, unless that node is selected itself.
            TreeNode<IClientObject, Guid>.EnumerateDescendant(currentNodeInOtherTree, 
                (childNodes) =>
                {
                    childNodes.ForEach((child) =>
                    {
                        AddNodeToNewTree(child.Data, SelectType.ItsParentSelected, child);
                    });
                });
        }

        /// <summary>
        /// Ancestors come from the source tree's GetParents; the source tree's root is skipped and
        /// is never copied into this tree.
        /// </summary>
        private void AddParentsToNewTree(TreeNode<ClientObjectWithSelect, Guid> newNodeInCreateTree, TreeNode<IClientObject, Guid> currentNodeInOtherTree, SharePointTree otherTree)
        {
            IEnumerable<TreeNode<IClientObject, Guid>> parents = otherTree.GetParents(currentNodeInOtherTree.Data, false);

            if (parents != null)
            {
                foreach (TreeNode<IClientObject, Guid> node in parents)
                {
                    if (node != otherTree.Root)
                    {
                        AddNodeToNewTree(node.Data, SelectType.ItsChildSelected, currentNodeInOtherTree);
                    }
                }
            }
        }

        /// <summary>
        /// Selected ids that have no node in the source tree are collected and otherwise skipped;
        /// every other selection adds its node, then its descendants, then its ancestors.
        /// </summary>
        public void BuildTree(SharePointTree tree, SelectedItemCollection selectedItems)
        {
            _selectedItems = selectedItems;
            List<SelectedItem> notExistIds = new List<SelectedItem>();
            foreach (var selectedId in selectedItems)
            {
                var node = tree.GetNode(selectedId.Id);
                if (node == null)
                {

                    notExistIds.Add(selectedId);
                    continue;
                }
                //首先添加结点
                TreeNode<ClientObjectWithSelect, Guid> newAddedNode = AddNodeToNewTree(node.Data, SelectType.DirectSelect, node);
                //然后添加所有的子结点。为子结点的所有父结点
                AddChildNodeToNewTree(newAddedNode, node);
                AddParentsToNewTree(newAddedNode, node, tree);
            }
            // Counting runs after UpdateComplete, so it walks the tree in its completed state.
            UpdateComplete();
            CalcCount();
        }

        /// <summary>
        /// ListCount and WebCount are added to their current values, which only the constructor
        /// sets to zero; nodes that wrap neither a list nor a web are not counted.
        /// </summary>
        protected virtual void CalcCount()
        {
            DFS((nodeItem, level) =>
            {
                if (nodeItem.Data.ClientObject is IArcList)
                {
                    ListCount++;
                    return;
                }

                if (nodeItem.Data.ClientObject is IArcWeb)
                {
                    WebCount++;
                }

            });
        }

        /// <summary>
        /// Returns webs in the order DFS visits them; lists are left out.
        /// </summary>
        public IEnumerable<IArcWeb> GetWebs()
        {
            List<IArcWeb> result = new List<IArcWeb>();
            DFS((nodeItem, level) =>
            {
                if (nodeItem.Data.ClientObject is IArcWeb)
                {
                    result.Add(nodeItem.Data.ClientObject as IArcWeb);
                }
            });
            return result;
        }

        public int ListCount { get; private set; }

        public int WebCount { get; private set; }

        /// <summary>
        /// 通过给定的 IClientObject 获取该给定对象的 SelectType.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>返回选择类型，如果没有找到返回 SelectType.UnSelect</returns>
        public SelectType GetSelectType(IClientObject obj)
        {
            // GetSelfKey throws NotSupportedException for objects other than webs and lists, so
            // the UnSelect result covers only supported objects that are missing from this tree.
            var node = this.GetNode(SharePointTree.GetSelfKey(obj));
            if (node == null)
            {
                return SelectType.UnSelect;
            }
            return node.Data.SelectType;
        }

        /// <summary>
        /// Same lookup by id; any id not in this tree gives UnSelect.
        /// </summary>
        public SelectType GetSelectType(Guid clientObjectId)
        {
            var node = this.GetNode(clientObjectId);
            if (node == null)
            {
                return SelectType.UnSelect;
            }
            return node.Data.SelectType;
        }

        /// <summary>
        /// Keys match SharePointTree.GetSelfKey and GetParentKey applied to the wrapped object, so
        /// ids from the source tree can be used directly here.
        /// </summary>
        public static Guid GetSelfKey(ClientObjectWithSelect clientObject)
        {
            if (clientObject.ClientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject.ClientObject).Id;
            }

            if (clientObject.ClientObject is IArcList)
            {
                return ((IArcList)clientObject.ClientObject).Id;
            }

            throw new NotSupportedException();
        }

        public static Guid GetParentKey(ClientObjectWithSelect clientObject)
        {
            if (clientObject.ClientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject.ClientObject).ParentWebId;
            }

            if (clientObject.ClientObject is IArcList)
            {
                return ((IArcList)clientObject.ClientObject).ParentWebId;
            }

            throw new NotSupportedException();
        }
    }
}
