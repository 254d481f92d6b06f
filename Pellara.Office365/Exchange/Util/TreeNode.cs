using System;
using System.Collections.Generic;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// A node of a Tree: its data, its key, its parent, its children and its level (the root is level 0).
    /// </summary>
    public class TreeNode<TData, TKey>
    {
        public TreeNode()
        {
            Childrens = new List<TreeNode<TData, TKey>>();
        }

        public TData Data { get; set; }

        public TKey Key { get; set; }

        public int Level { get; set; }

        public TreeNode<TData, TKey> ParentNode { get; set; }

        public List<TreeNode<TData, TKey>> Childrens { get; private set; }

        /// <summary>
        /// Calls actionForChildren with the children of this node, then of each descendant (depth first);
        /// nodes without children are not reported.
        /// </summary>
        public void InternalEnumerateDescendant(Action<List<TreeNode<TData, TKey>>> actionForChildren)
        {
            EnumerateDescendant(this, actionForChildren);
        }

        public static void EnumerateDescendant(TreeNode<TData, TKey> node, Action<List<TreeNode<TData, TKey>>> actionForChildren)
        {
            var stack = new Stack<TreeNode<TData, TKey>>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current.Childrens.Count == 0)
                {
                    continue;
                }
                actionForChildren(current.Childrens);
                for (int i = current.Childrens.Count - 1; i >= 0; i--)
                {
                    stack.Push(current.Childrens[i]);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0}", Key);
        }
    }
}
