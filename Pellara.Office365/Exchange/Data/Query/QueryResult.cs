using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.Exchange.Data.Query
{
    public class QueryPage
    {
        public const int GetTotalStartIndex = -1;
        public const int GetTotalPageCount = -1;
        public const int GetTotalPageIndex = -1;
        public int PageIndex { get; set; }

        public int StartIndex { get; set; }

        public int PageCount { get; set; }
    }


    public class QueryResult<T>
    {
        /// <summary>
        /// Null until Items is assigned, so Items returns null on a fresh result.
        /// </summary>
        private List<T> _items = null;

        /// <summary>
        /// get all count.
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// page information
        /// </summary>
        public QueryPage PageInfo { get; set; }

        public QueryCondition Condition { get; set; }

        public int ParentType { get; set; }

        /// <summary>
        /// result item list.
        /// </summary>
        public IEnumerable<T> Items
        {
            get
            {
                return _items;
            }
            set
            {
                // Copies the sequence once so a deferred query is not re-run; null throws
                // ArgumentNullException.
                _items = value.ToList();
            }
        }

        public long ParentId { get; set; }

        /// <summary>
        /// -1 means not computed yet. The first read caches the value, so later changes to Items or
        /// TotalCount are not reflected.
        /// </summary>
        private int _count = -1;

        /// <summary>
        /// Enumerable item count. but actually item count may be less then this count
        /// case: start 50, page count 100. return count 100, but actually item count 50
        /// </summary>
        public int Count
        {
            get
            {
                if (_count == -1)
                {
                    // A zero total skips Items, so this works even if Items was never set.
                    if (TotalCount == 0)
                    {
                        _count = 0;
                    }
                    else
                    {
                        _count = Items.Count();
                    }
                }

                return _count;
            }
        }
    }
}
