using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// The folder tree of a mailbox, linked by FolderId and ParentFolderId.
    /// The root is a node without data (level 0); the top folders of the mailbox are its children.
    /// </summary>
    public class FolderTree : Tree<IFolderDataSync, string>
    {
        public FolderTree()
            : base(m => m.ParentFolderId, m => m.FolderId, new TreeNode<IFolderDataSync, string>())
        {
        }

        protected override string GetNodeText(TreeNode<IFolderDataSync, string> node)
        {
            if (node.Data == null)
            {
                return "[Mailbox]";
            }
            return string.Format("{0} [{1}] [{2}]", ((IFolderDataBase)node.Data).DisplayName, node.Data.UniqueId, node.Key);
        }
    }
}
