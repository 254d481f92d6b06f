using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// The items of one site collection, read forward with ResetPosition and GetNext. All members
    /// take one lock, so adding and reading may run on different threads.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("376f6c27-ac8d-4ee4-afc7-741fef177e29")]
    [ProgId("SharePointCom.SharePointObjectCollection")]
    public class SharePointObjectCollection : ISharePointObjectCollection
    {
        private readonly object _lock = new object();
        private readonly List<SharePointObject> _items = new List<SharePointObject>();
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
        /// Null past the end. The cursor stays put, so an item added later is still returned.
        /// </summary>
        public SharePointObject GetNext()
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

        public void AddItem(SharePointObject item)
        {
            lock (_lock)
            {
                _items.Add(item);
            }
        }
    }
}
