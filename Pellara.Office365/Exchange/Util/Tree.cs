using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// A tree built from flat data: each datum has a key of its own and the key of its parent.
    /// AddNode links a node to its parent at once when the parent is already in the tree;
    /// UpdateComplete links the rest (a node whose parent is not in the tree goes under the root)
    /// and sets the levels (the root is level 0). A key added twice keeps its first node.
    /// </summary>
    public class Tree<TData, TKey>
    {
        private readonly Func<TData, TKey> _funcGetParentKey;
        private readonly Func<TData, TKey> _funcGetSelfKey;
        private readonly Dictionary<TKey, TreeNode<TData, TKey>> _keyToNode = new Dictionary<TKey, TreeNode<TData, TKey>>();
        private readonly List<TreeNode<TData, TKey>> _unlinkedNodes = new List<TreeNode<TData, TKey>>();
        private readonly bool _isRootKeyed;

        public Tree(Func<TData, TKey> funcGetParentKey, Func<TData, TKey> funcGetSelfKey, TreeNode<TData, TKey> rootNode)
        {
            _funcGetParentKey = funcGetParentKey;
            _funcGetSelfKey = funcGetSelfKey;
            Root = rootNode ?? new TreeNode<TData, TKey>();
            Root.ParentNode = null;
            Root.Level = 0;
            if (Root.Key != null)
            {
                _keyToNode.Add(Root.Key, Root);
                _isRootKeyed = true;
            }
        }

        public TreeNode<TData, TKey> Root { get; private set; }

        /// <summary>
        /// Number of nodes, the root included.
        /// </summary>
        public int Count
        {
            get { return _keyToNode.Count + (_isRootKeyed ? 0 : 1); }
        }

        /// <summary>
        /// When true, UpdateComplete writes the tree to the log.
        /// </summary>
        public bool IsOutputTreeAfterUpdated { get; set; }

        /// <param name="level">level of the node when known, -1 when not (UpdateComplete sets it anyway)</param>
        public void AddNode(TData data, int level)
        {
            TKey key = _funcGetSelfKey(data);
            if (key == null || _keyToNode.ContainsKey(key))
            {
                return;
            }
            var node = new TreeNode<TData, TKey> { Data = data, Key = key, Level = level };
            _keyToNode.Add(key, node);
            if (!TryLinkToParent(node))
            {
                _unlinkedNodes.Add(node);
            }
        }

        public TreeNode<TData, TKey> GetNode(TKey key)
        {
            TreeNode<TData, TKey> node;
            if (key != null && _keyToNode.TryGetValue(key, out node))
            {
                return node;
            }
            return null;
        }

        public TreeNode<TData, TKey> GetNode(TData data)
        {
            return GetNode(_funcGetSelfKey(data));
        }

        /// <summary>
        /// The nodes from the root down to the parent of data (down to data's node itself when includeSelf);
        /// null when data is not in the tree.
        /// </summary>
        public List<TreeNode<TData, TKey>> GetParents(TData data, bool includeSelf)
        {
            var node = GetNode(data);
            if (node == null)
            {
                return null;
            }
            var result = new List<TreeNode<TData, TKey>>();
            var visited = new HashSet<TreeNode<TData, TKey>>();
            if (includeSelf)
            {
                result.Add(node);
            }
            visited.Add(node);
            var current = GetParentNode(node);
            while (current != null && visited.Add(current))
            {
                result.Add(current);
                current = GetParentNode(current);
            }
            result.Reverse();
            return result;
        }

        public void UpdateComplete()
        {
            foreach (var node in _unlinkedNodes)
            {
                if (!TryLinkToParent(node))
                {
                    Link(Root, node);
                }
            }
            _unlinkedNodes.Clear();

            // nodes whose parents form a ring are not reachable from the root: put them under it.
            var reached = SetLevels();
            foreach (var node in _keyToNode.Values.Where(m => !reached.Contains(m)).ToList())
            {
                if (!reached.Contains(node))
                {
                    Link(Root, node);
                    reached = SetLevels();
                }
            }

            if (IsOutputTreeAfterUpdated)
            {
                DFS((node, level) =>
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.DEBUG, new string(' ', level * 2) + GetNodeText(node));
                });
            }
        }

        /// <summary>
        /// Visits the nodes depth first from the root (level 0), each parent before its children.
        /// </summary>
        public void DFS(Action<TreeNode<TData, TKey>, int> action)
        {
            DFS((node, level) =>
            {
                action(node, level);
                return true;
            });
        }

        /// <summary>
        /// Visits the nodes depth first from the root (level 0); when func returns false, the children of that node are not visited.
        /// </summary>
        public void DFS(Func<TreeNode<TData, TKey>, int, bool> func)
        {
            var stack = new Stack<KeyValuePair<TreeNode<TData, TKey>, int>>();
            stack.Push(new KeyValuePair<TreeNode<TData, TKey>, int>(Root, 0));
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (!func(current.Key, current.Value))
                {
                    continue;
                }
                var children = current.Key.Childrens;
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(new KeyValuePair<TreeNode<TData, TKey>, int>(children[i], current.Value + 1));
                }
            }
        }

        /// <summary>
        /// The text of a node in the log written by IsOutputTreeAfterUpdated.
        /// </summary>
        protected virtual string GetNodeText(TreeNode<TData, TKey> node)
        {
            return string.Format("[{0}]", node.Key);
        }

        private TreeNode<TData, TKey> GetParentNode(TreeNode<TData, TKey> node)
        {
            if (node.ParentNode != null || node == Root)
            {
                return node.ParentNode;
            }
            var parent = GetNode(_funcGetParentKey(node.Data));
            return parent == node ? null : parent;
        }

        private bool TryLinkToParent(TreeNode<TData, TKey> node)
        {
            var parent = GetNode(_funcGetParentKey(node.Data));
            if (parent == null || parent == node)
            {
                return false;
            }
            Link(parent, node);
            return true;
        }

        private static void Link(TreeNode<TData, TKey> parent, TreeNode<TData, TKey> node)
        {
            if (node.ParentNode != null)
            {
                node.ParentNode.Childrens.Remove(node);
            }
            node.ParentNode = parent;
            parent.Childrens.Add(node);
            if (parent.Level >= 0)
            {
                node.Level = parent.Level + 1;
            }
        }

        private HashSet<TreeNode<TData, TKey>> SetLevels()
        {
            var reached = new HashSet<TreeNode<TData, TKey>>();
            DFS((node, level) =>
            {
                if (!reached.Add(node))
                {
                    return false;
                }
                node.Level = level;
                return true;
            });
            return reached;
        }
    }
}
