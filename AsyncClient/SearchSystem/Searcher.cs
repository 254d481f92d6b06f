using System;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.SearchSystem
{
    /// <summary>
    /// Runs one search in the engine and reads its results one by one; handed out when the engine starts a search
    /// </summary>
    public class Searcher
    {
        public delegate int DoSearchDelegate(IntPtr query);
        public delegate void FreeSearchResultDelegate(IntPtr objInfo);
        public delegate bool GetNextSearchValueDelegate(ref IntPtr objInfo);
        public delegate int IndexedMessagesCountDelegate();

        private readonly DoSearchDelegate _doSearch;
        private readonly FreeSearchResultDelegate _freeSearchResult;
        private readonly GetNextSearchValueDelegate _getNextSearchValue;
        private readonly IndexedMessagesCountDelegate _indexedMessagesCount;

        public Searcher(DoSearchDelegate doSearch, FreeSearchResultDelegate freeSearchResult,
            GetNextSearchValueDelegate getNextSearchValue, IndexedMessagesCountDelegate indexedMessagesCount)
        {
            _doSearch = doSearch;
            _freeSearchResult = freeSearchResult;
            _getNextSearchValue = getNextSearchValue;
            _indexedMessagesCount = indexedMessagesCount;
        }

        /// <summary>
        /// Do search
        /// </summary>
        /// <returns>Count of searched elements</returns>
        public int DoSearch(FindQuery query)
        {
            mFindQuery simple = new mFindQuery();
            query.MarshalObject(ref simple);
            IntPtr ptr = global::AsyncClient.AsyncClient.GetPtr(simple);
            try
            {
                return _doSearch(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
                query.ReleaseObject(ref simple);
            }
        }

        /// <summary>
        /// Reads the next found element; after the last one the engine frees the results
        /// </summary>
        /// <param name="value">Filled with the element (created when null)</param>
        /// <returns>false when there are no more elements</returns>
        public bool GetNextSearchValue(ref SearchResultInfo value)
        {
            IntPtr ptr = IntPtr.Zero;
            if (!_getNextSearchValue(ref ptr) || ptr == IntPtr.Zero)
            {
                _freeSearchResult(ptr);
                return false;
            }
            if (value == null)
                value = new SearchResultInfo();
            return global::AsyncClient.AsyncClient.DecodePtr<SearchResultInfo, mSearchResult>(ptr, ref value);
        }

        /// <summary>
        /// Count of messages the engine looked at for the current search
        /// </summary>
        public int GetIndexedMessagesCount()
        {
            return _indexedMessagesCount();
        }
    }
}
