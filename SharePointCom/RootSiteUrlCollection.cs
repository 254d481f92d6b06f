using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// A forward-only cursor over the site collections of a job, read with ResetPosition and
    /// GetNext. Every member takes the same lock, so AddItem may run while another thread reads.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("7fe0eae5-df7a-4d0f-9d94-f7e7698fa68b")]
    [ProgId("SharePointCom.RootSiteUrlCollection")]
    public class RootSiteUrlCollection : IRootSiteUrlCollection
    {
        private readonly object _lock = new object();
        private readonly List<RootSiteUrlObject> _items = new List<RootSiteUrlObject>();
        private int _position = 0;

        public int GetCount()
        {
            lock (_lock)
            {
                return _items.Count;
            }
        }

        public void ResetPosition()
        {
            lock (_lock)
            {
                _position = 0;
            }
        }

        /// <summary>
        /// Returns null past the end without moving the cursor, so an item added later is returned
        /// by the next call.
        /// </summary>
        public RootSiteUrlObject GetNext()
        {
            lock (_lock)
            {
                if (_position >= _items.Count)
                {
                    return null;
                }
                return _items[_position++];
            }
        }

        public void AddItem(RootSiteUrlObject item)
        {
            lock (_lock)
            {
                _items.Add(item);
            }
        }
    }
}
