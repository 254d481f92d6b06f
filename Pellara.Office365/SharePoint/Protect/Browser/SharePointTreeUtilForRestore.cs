/*
 * Builds a tree of the items selected for restore, with each selected item placed below a node for
 * every entry on its parent path. CreateTree first groups nodes by depth in per-level dictionaries
 * keyed by serialized path. An ancestor shared by several selections therefore becomes one node
 * whose select type merges theirs, and each new node gets its database object once. The levels are
 * then added to the tree in ascending order. TreeData.GetParentKey and GetSelfKey link each node
 * to its parent through serialized paths.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect.Browser
{
    public class SharePointTreeUtilForRestore
    {
        public SharePointTreeUtilForRestore(SelectedItemInUrlCollection selectItems, ISharePointDbAccessForRestore dbAccess)
        {
            this.DbAccess = dbAccess;
            this.RestoreItems = selectItems;
        }

        public ISharePointDbAccessForRestore DbAccess { get; set; }

        private SelectedItemInUrlCollection RestoreItems { get; set; }

        /// <summary>
        /// Holds the tree from the last CreateTree call, and is null before the first call.
        /// </summary>
        public Tree<TreeData, string> SelectTrees { get; private set; }

        public Tree<TreeData, string> CreateTree()
        {
            // Maps each level (depth from the root) to the nodes at that level, keyed by
            // TreeData.ToString, the serialized path including the node itself.
            Dictionary<int, Dictionary<string, TreeData>> level2SelectObj = new Dictionary<int, Dictionary<string, TreeData>>();

            int total = this.RestoreItems.Count();

            foreach (var item in this.RestoreItems)
            {
                var rb = item.GetUrl_RB();
                TreeData rd = new TreeData(rb, item.ParentPath, SelectType.RestoreWhole);

                var parents = rd.GetParentPath(false);
                //Set parentpath/url && DataInDb
                int i = 0;
                List<TypeAndPID> path = new List<TypeAndPID>();
                // The ancestor at position i becomes a node at level i whose ParentPath is the
                // entries before it; e.g. for parents [A, B] of item X, A goes to level 0 with [],
                // B to level 1 with [A], and X to level 2 with [A, B].
                foreach (var parent in parents)
                {
                    // This copy is needed because path keeps growing; a shared list would end up
                    // giving every ancestor the full path.
                    List<TypeAndPID> paths = new List<TypeAndPID>(path);
                    TreeData rd_parent = new TreeData(parent, paths, SelectType.RestoreItemNoAttachmentFolder);
                    AddToLevelDic(i, rd_parent, level2SelectObj);

                    path.Add(parent);
                    i++;
                }

                AddToLevelDic(i, rd, level2SelectObj);
            }

            // The root is the first level-0 node, so at least one selection is required and all
            // selections are expected to share one level-0 ancestor; any other level-0 nodes are
            // never added to the tree.
            TreeData rootData = level2SelectObj[0].ElementAt(0).Value;
            Tree<TreeData, string> tree = new Tree<TreeData, string>(TreeData.GetParentKey, TreeData.GetSelfKey, new TreeNode<TreeData, string>()
            {
                Data = rootData,
                Key = rootData.ToString(),
                Level = 0,
                ParentNode = null,
            });
            int level_Num = level2SelectObj.Count;
            // Levels run in ascending order, so every node's ancestors are already in the tree
            // when it is added; the levels are contiguous because each selection fills levels 0
            // through its own depth.
            for (int i = 1; i < level_Num; i++)
            {
                foreach (var item in level2SelectObj[i])
                {
                    tree.AddNode(item.Value, i);
                }
            }
            tree.UpdateComplete();
            this.SelectTrees = tree;
            return tree;
        }

        /// <summary>
        /// A node seen for the first time is stored and gets its DataInDb; a repeat of the same key
        /// only merges its SelectType into the stored node and is then dropped, so a shared
        /// ancestor queries the database once.
        /// </summary>
        private void AddToLevelDic(int level, TreeData treeData, Dictionary<int, Dictionary<string, TreeData>> level2SelectObj)
        {
            Dictionary<string, TreeData> level_Dic = null;
            if (!level2SelectObj.TryGetValue(level, out level_Dic))
            {
                level_Dic = new Dictionary<string, TreeData>();
                level2SelectObj.Add(level, level_Dic);
            }
            string key = treeData.ToString();
            TreeData levelObj = null;
            if (!level_Dic.TryGetValue(key, out levelObj))
            {
                treeData.DataInDb = this.GetDataInDb(treeData);
                level_Dic.Add(key, treeData);
            }
            else
            {
                levelObj.SelectType = SelectTypeUtil.GetSelectTypeResult(levelObj.SelectType, treeData.SelectType);
            }
        }

        /// <summary>
        /// Get data in local db, use data from parent path to find the data in db.
        /// </summary>
        private IClientObject GetDataInDb(TreeData treeData)
        {
            // A web is fetched by its own PID, while an item returns its containing list, found
            // through the web and list entries in ParentPath; every other type yields null.
            switch (treeData.Data.Type)
            {
                case SPItemType.SPWeb:
                    return DbAccess.GetWeb(treeData.Data.Pid);
                case SPItemType.SPItem:
                    TypeAndPID parentWeb = TypeAndPID.GetParentWebInfo(treeData.ParentPath, treeData.Data);
                    TypeAndPID parentList = TypeAndPID.GetParentListInfo(treeData.ParentPath, treeData.Data);
                    return DbAccess.GetList(parentWeb.Pid, parentList.Pid);
            }
            return null;
        }
    }

    /// <summary>
    /// Holds one tree node's payload: the entry itself, its ancestor path from the root, the select
    /// type, and the database object found for it.
    /// </summary>
    public class TreeData
    {
        public TreeData()
        {
            this.ParentPath = new List<TypeAndPID>();
        }

        public TreeData(TypeAndPID data, List<TypeAndPID> parents, SelectType selectType)
        {
            this.Data = data;
            this.ParentPath = parents;
            this.SelectType = selectType;
            this.rootSiteId = data.RootSiteId;
        }

        /// <summary>
        /// Builds a node from serialized strings; SelectType and rootSiteId keep their default
        /// values with this constructor.
        /// </summary>
        public TreeData(string typeAndPid,string parentsTypeAndPidPath)
        {
            this._parentStr = parentsTypeAndPidPath;
            this.ParentPath = TypeAndPID.Deserialize(this._parentStr);
            this.Data = TypeAndPID.Deserialize_One(typeAndPid);
        }

        public TreeData(TypeAndPID data, string parentSiteUrl, SelectType selectType)
        {
            this.Data = data;
            this._parentStr = parentSiteUrl;
            this.ParentPath = TypeAndPID.Deserialize(this._parentStr);
            this.SelectType = selectType;
            this.rootSiteId = data.RootSiteId;
        }

        public System.Guid rootSiteId { get; set; }

        public TypeAndPID Data { get; set; }

        public SelectType SelectType { get; set; }

        public List<TypeAndPID> ParentPath { get; set; }
               
        public IClientObject DataInDb { get; set; }

        /// <summary>
        /// Returns a new list, so callers can change it without touching ParentPath; isContainSelf
        /// appends Data at the end.
        /// </summary>
        public List<TypeAndPID> GetParentPath(bool isContainSelf)
        {
            int capacity = isContainSelf ? (this.ParentPath.Count + 1) : this.ParentPath.Count;

            List<TypeAndPID> result = new List<TypeAndPID>(capacity);
            result.AddRange(this.ParentPath);
            if (isContainSelf)
                result.Add(this.Data);
            return result;
        }

        /// <summary>
        /// These fields cache the serialized self key and parent key; once set, they are not
        /// recomputed if ParentPath or Data change later.
        /// </summary>
        string _str;

        string _parentStr;

        public override string ToString()
        {
            // A null ParentPath counts as empty, giving a key for Data alone.
            if (string.IsNullOrEmpty(this._str))
            {
                List<TypeAndPID> temp = new List<TypeAndPID>();
                if (this.ParentPath != null)
                {
                    temp.AddRange(this.ParentPath);
                }
                temp.Add(this.Data);                
                this._str = TypeAndPID.Serialize(temp);
            }
            return this._str;
        }

        /// <summary>
        /// Uses the string given at construction when there is one; otherwise it serializes
        /// ParentPath, which for an ancestor built in CreateTree equals its parent's self key,
        /// since that parent's ParentPath plus Data is the same list.
        /// </summary>
        public static string GetParentKey(TreeData data)
        {
            if (string.IsNullOrEmpty(data._parentStr))
            {
                data._parentStr = TypeAndPID.Serialize(data.ParentPath);
            }
            return data._parentStr;
        }

        public static string GetSelfKey(TreeData data)
        {
            return data.ToString();
        }
    }
}
