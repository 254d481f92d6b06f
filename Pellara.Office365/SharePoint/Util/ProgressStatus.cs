using System.Threading;

namespace Pellara.Office365.SharePoint.Util
{
    /// <summary>
    /// counts of one kind of object (sites, lists, items, files) in a job: how many there are, how many were done,
    /// and how many of those succeeded or failed.
    /// </summary>
    public class ProgressStatus
    {
        private long _totalCount;
        private long _currentIndex;
        private long _successCount;
        private long _failedCount;

        public long TotalCount { get { return Interlocked.Read(ref _totalCount); } }
        public long CurrentIndex { get { return Interlocked.Read(ref _currentIndex); } }
        public long SuccessCount { get { return Interlocked.Read(ref _successCount); } }
        public long FailedCount { get { return Interlocked.Read(ref _failedCount); } }

        public void SetTotalCountBase(long count)
        {
            Interlocked.Exchange(ref _totalCount, count);
        }

        public void AddToCurrentIndexBase(long count)
        {
            Interlocked.Add(ref _currentIndex, count);
        }

        public void AddToSuccessCount(long count)
        {
            Interlocked.Add(ref _successCount, count);
        }

        public void AddToFailedCount(long count)
        {
            Interlocked.Add(ref _failedCount, count);
        }
    }
}
