/*
 * Tree of SharePoint webs and lists keyed by Guid: each node's key is the object's Id, and its
 * parent is the node whose key equals the object's ParentWebId.
 */
using System;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Util.Tree
{
    public class SharePointTree : Tree<IClientObject, Guid>
    {
        public SharePointTree(TreeNode<IClientObject, Guid> tempRootNode) :
            base(GetParentKey, GetSelfKey, tempRootNode)
        {
        }

        /// <summary>
        /// Only IArcWeb and IArcList are supported, and any other IClientObject throws
        /// NotSupportedException, so both key functions fail for other object kinds.
        /// </summary>
        public static Guid GetSelfKey(IClientObject clientObject)
        {
            if (clientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject).Id;
            }

            if (clientObject is IArcList)
            {
                return ((IArcList)clientObject).Id;
            }

            throw new NotSupportedException();
        }

        public static Guid GetParentKey(IClientObject clientObject)
        {
            if (clientObject is IArcWeb)
            {
                return ((IArcWeb)clientObject).ParentWebId;
            }

            if (clientObject is IArcList)
            {
                return ((IArcList)clientObject).ParentWebId;
            }

            throw new NotSupportedException();
        }
    }
}
