/*
 * Describes what was selected for backup and helps match it. SelectItemForUrl keeps a serialized
 * Url and ParentPath, turns them into TypeAndPID entries and caches the nearest parent web and
 * list; SelectedItem adds an Id. SelectedItemCollection tells whether a web or list is selected by
 * Id, treating an empty selection as everything selected. MessageInfo flattens a message id and
 * its arguments into one string.
 */
using Pellara.Office365.SharePoint.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Util
{
    public class SelectedItem : SelectItemForUrl
    {
        public Guid Id { get; set; }
    }
    public class SelectItemForUrl
    {
        public string Url { get; set; }
        public string Title { get; set; }

        public string ParentPath { get; set; }

        public string Type { get; set; }

        public TypeAndPID GetUrl_RB()
        {
            return TypeAndPID.Deserialize_One(this.Url);
        }

        public List<TypeAndPID> GetParentSiteUrl_RB()
        {
            return TypeAndPID.Deserialize(this.ParentPath);
        }

        private TypeAndPID _web;
        private TypeAndPID _list;
        /// <summary>
        /// Returns the last entry before the first List entry of ParentPath; e.g. [web A, web B,
        /// list L] gives web B. A null result is not cached, so the path is deserialized again on
        /// the next call.
        /// </summary>
        public TypeAndPID GetParentWeb()
        {
            if (_web == null)
            {
                foreach (var item in GetParentSiteUrl_RB())
                {
                    if (item.Type == SPItemType.List)
                    {
                        break;
                    }
                    _web = item;
                }
            }

            return _web;
        }

        /// <summary>
        /// Returns the first List entry of ParentPath, or null if there is none; as in
        /// GetParentWeb, only a found entry is cached.
        /// </summary>
        public TypeAndPID GetParentList()
        {
            if (_list == null)
            {
                foreach (var item in GetParentSiteUrl_RB())
                {
                    if (item.Type == SPItemType.List)
                    {
                        _list = item;
                        break;
                    }
                }
            }
            return _list;
        }
    }

    public class SelectedItemCollection : IEnumerable<SelectedItem>
    {
        public List<SelectedItem> Items { get; set; }

        private object _lockObj = new object();
        private HashSet<Guid> SelectItemsGuid { get; set; }
        public IEnumerator<SelectedItem> GetEnumerator()
        {
            return (IEnumerator<SelectedItem>)Items.GetEnumerator();
        }

        /// <summary>
        /// A null or empty Items means no filter, so every web and list counts as selected.
        /// </summary>
        public bool IsSelected(IClientObject rootWeb)
        {
            if (Items == null || Items.Count == 0)
            {
                return true;
            }
            // The Id set is built once under a double-checked lock; later changes to Items are not
            // reflected in it.
            if (SelectItemsGuid== null)
            {
                lock (_lockObj)
                {
                    if (SelectItemsGuid == null)
                    {
                        SelectItemsGuid = CollectionUtil.Hash_ConvertToHash<Guid>(
                            Items.Select(m => m.Id), null, (object)null);
                    }
                }
            }

            // Only webs and lists are matched by Id; any other IClientObject throws
            // NotSupportedException.
            if (rootWeb is IArcWeb)
            {
                return SelectItemsGuid.Contains(((IArcWeb)rootWeb).Id);
            }
            if (rootWeb is IArcList)
            {
                return SelectItemsGuid.Contains(((IArcList)rootWeb).Id);
            }

            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)Items.GetEnumerator();
        }
    }

    public class SelectedItemInUrlCollection : IEnumerable<SelectItemForUrl>
    {
        public List<SelectItemForUrl> Items { get; set; }

        public IEnumerator<SelectItemForUrl> GetEnumerator()
        {
            return (IEnumerator<SelectItemForUrl>)Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)Items.GetEnumerator();
        }
    }

    public class MessageInfo
    {
        public string MessageId { get; set; }

        public string[] MessageArgs { get; set; }

        /// <summary>
        /// Joins MessageId and all but the last argument with ';'; e.g. id E1 with args a, b, x
        /// gives E1;a;b, and null args give just E1.
        /// </summary>
        public override string ToString()
        {
            var args = new List<string>(this.MessageArgs != null ? this.MessageArgs.Length:0);
            args.Add(this.MessageId);
            if (this.MessageArgs != null)
            {
                for (int i = 0; i < this.MessageArgs.Length - 1 /*LastOneIsException*/; i++)
                {
                    args.Add(this.MessageArgs[i]);
                }
            }

            return string.Join(";",args);
        }
    }
}
