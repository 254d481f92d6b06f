using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;

namespace Pellara.Office365.SharePoint.Util
{
    /// <summary>
    /// The webs, lists, list items and files that failed in the running job.
    /// </summary>
    public class FailedInformation
    {
        private static LockObject _lockObj = new LockObject();
        private static FailedInformation _instance = null;

        public static FailedInformation Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            InitDisposeStaticObject.RegisterDisposeObjectAction(() => { _instance = null; });
                            _instance = new FailedInformation();
                        }
                    }
                }
                return _instance;
            }
        }

        public class FailedItem
        {
            public SPItemType Type { get; set; }
            public Guid WebId { get; set; }
            public string WebUrl { get; set; }
            public string WebTitle { get; set; }
            public Guid ListId { get; set; }
            public string ListTitle { get; set; }
            public int ListItemId { get; set; }
            public string ListItemDisplayName { get; set; }
            public string FileUrl { get; set; }
            public string FileName { get; set; }
            public string Version { get; set; }
            public string Message { get; set; }
        }

        private readonly List<FailedItem> _failedItems = new List<FailedItem>();

        public void AddFailedWeb(UriEx uri, Guid webId, string webTitle, string message)
        {
            Add(new FailedItem() { Type = SPItemType.Web, WebUrl = uri == null ? null : uri.ToString(), WebId = webId, WebTitle = webTitle, Message = message });
        }

        public void AddFailedList(Guid webId, string webUrl, Guid listId, string listTitle, Exception e)
        {
            Add(new FailedItem() { Type = SPItemType.List, WebId = webId, WebUrl = webUrl, ListId = listId, ListTitle = listTitle, Message = GetMessage(e) });
        }

        public void AddFailedListItem(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string displayName, Exception e)
        {
            Add(new FailedItem()
            {
                Type = SPItemType.ListItem, WebId = webId, WebUrl = webUrl, ListId = listId, ListTitle = listTitle,
                ListItemId = listItemId, ListItemDisplayName = displayName, Message = GetMessage(e)
            });
        }

        public void AddFailedListItemFile(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string listItemDisplayName, string fileUrl, string fileName, string version, Exception e)
        {
            Add(new FailedItem()
            {
                Type = SPItemType.File, WebId = webId, WebUrl = webUrl, ListId = listId, ListTitle = listTitle,
                ListItemId = listItemId, ListItemDisplayName = listItemDisplayName, FileUrl = fileUrl, FileName = fileName,
                Version = version, Message = GetMessage(e)
            });
        }

        /// <summary>
        /// The failures added so far, in the order they were added.
        /// </summary>
        public List<FailedItem> GetFailedItems()
        {
            lock (_failedItems)
            {
                return new List<FailedItem>(_failedItems);
            }
        }

        private void Add(FailedItem item)
        {
            lock (_failedItems)
            {
                _failedItems.Add(item);
            }
        }

        private static string GetMessage(Exception e)
        {
            return e == null ? null : e.Message;
        }
    }
}
