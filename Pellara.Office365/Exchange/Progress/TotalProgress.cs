using System;
using System.Collections.Generic;
using System.Threading;

namespace Pellara.Office365.Exchange.Progress
{
    /// <summary>
    /// Counts of one kind of object (mailboxes, folders or items) over the whole job.
    /// </summary>
    public class ProgressCounter
    {
        private int _total;
        private int _successCount;
        private int _partialSuccessCount;
        private int _inCompleteCount;
        private int _skipCount;

        /// <summary>
        /// Raised when objects are added to the total; NewValue is the new total, AddedCount the number added.
        /// </summary>
        public event EventHandler<AddEventArg<int>> SetTotalEvent;

        public int Total { get { return Volatile.Read(ref _total); } }

        public int SuccessCount { get { return Volatile.Read(ref _successCount); } }

        public int PartialSuccessCount { get { return Volatile.Read(ref _partialSuccessCount); } }

        /// <summary>
        /// Failed ones (also those stopped because the destination had no space).
        /// </summary>
        public int InCompleteCount { get { return Volatile.Read(ref _inCompleteCount); } }

        /// <summary>
        /// Ones not processed on purpose (skipped).
        /// </summary>
        public int SkipCount { get { return Volatile.Read(ref _skipCount); } }

        public int FinishedCount
        {
            get { return SuccessCount + PartialSuccessCount + InCompleteCount + SkipCount; }
        }

        public void AddTotal(int count)
        {
            int newTotal = Interlocked.Add(ref _total, count);
            var handler = SetTotalEvent;
            if (handler != null)
            {
                handler(this, new AddEventArg<int>(newTotal, count));
            }
        }

        internal void AddFinished(CompleteStatus status)
        {
            switch (status)
            {
                case CompleteStatus.Successful:
                    Interlocked.Increment(ref _successCount);
                    break;
                case CompleteStatus.PatialComplete:
                    Interlocked.Increment(ref _partialSuccessCount);
                    break;
                default:
                    Interlocked.Increment(ref _inCompleteCount);
                    break;
            }
        }

        internal void AddSkipped()
        {
            Interlocked.Increment(ref _skipCount);
        }

        internal string GetMessage(string name)
        {
            return string.Format("{0}: {1} of {2} processed ({3} successful, {4} partially successful, {5} incomplete, {6} skipped).",
                name, FinishedCount, Total, SuccessCount, PartialSuccessCount, InCompleteCount, SkipCount);
        }
    }

    /// <summary>
    /// Progress of a whole backup or restore job (the organization): mailboxes, folders, items and bytes transferred.
    /// The job code adds totals and reports each finished or skipped object; the COM side reads the Organization* counts
    /// at the end, and JobProgress writes GetMessageForActivityLog to the activity log from time to time.
    /// </summary>
    public class TotalProgress
    {
        private readonly IJobProgress _jobProgress;
        private long _transferSize;

        public TotalProgress(IJobProgress jobProgress)
        {
            _jobProgress = jobProgress;
            TotalMailboxProgress = new ProgressCounter();
            TotalFolderProgress = new ProgressCounter();
            TotalItemProgress = new ProgressCounter();
        }

        /// <summary>
        /// Raised each time a mailbox is finished (whatever its status) or skipped.
        /// </summary>
        public event EventHandler CurrentMailboxFinishedEvent;

        public ProgressCounter TotalMailboxProgress { get; private set; }

        public ProgressCounter TotalFolderProgress { get; private set; }

        public ProgressCounter TotalItemProgress { get; private set; }

        public void AddTotal(ProgressItemType type, int count)
        {
            GetCounter(type).AddTotal(count);
        }

        public void SetFinished(ProgressItemType type, CompleteStatus status)
        {
            GetCounter(type).AddFinished(status);
            OnFinished(type);
        }

        public void SetSkipped(ProgressItemType type)
        {
            GetCounter(type).AddSkipped();
            OnFinished(type);
        }

        public void AddTransferSize(long size)
        {
            Interlocked.Add(ref _transferSize, size);
        }

        public int OrganizationGetMailboxInCompletedCount()
        {
            return TotalMailboxProgress.InCompleteCount;
        }

        public int OrganizationGetFolderInCompleteCount()
        {
            return TotalFolderProgress.InCompleteCount;
        }

        public int OrganizationGetItemInCompleteCount()
        {
            return TotalItemProgress.InCompleteCount;
        }

        public int OrganizationGetMailboxSuccessAndPartialSuccessCount()
        {
            return TotalMailboxProgress.SuccessCount + TotalMailboxProgress.PartialSuccessCount;
        }

        public int OrganizationGetFolderSuccessAndPartialSuccessCount()
        {
            return TotalFolderProgress.SuccessCount + TotalFolderProgress.PartialSuccessCount;
        }

        public int OrganizationGetItemSuccessAndPartialSuccessCount()
        {
            return TotalItemProgress.SuccessCount + TotalItemProgress.PartialSuccessCount;
        }

        /// <summary>
        /// Folders that were not processed, on purpose (skipped).
        /// </summary>
        public int OrganizationGetFolderInCompleteAndSkipSuccessCount()
        {
            return TotalFolderProgress.SkipCount;
        }

        /// <summary>
        /// Items that were not processed, on purpose (skipped).
        /// </summary>
        public int OrganizationGetItemInCompleteAndSkipSuccessCount()
        {
            return TotalItemProgress.SkipCount;
        }

        /// <summary>
        /// Bytes transferred.
        /// </summary>
        public long OrganizationGetTransferSize()
        {
            return Interlocked.Read(ref _transferSize);
        }

        /// <summary>
        /// One line per kind of object and one for the bytes transferred.
        /// </summary>
        public List<string> GetMessageForActivityLog()
        {
            string job = _jobProgress == null ? "Job" : _jobProgress.JobType.ToString();
            return new List<string>(4)
            {
                string.Format("{0} progress. {1}", job, TotalMailboxProgress.GetMessage("Mailboxes")),
                string.Format("{0} progress. {1}", job, TotalFolderProgress.GetMessage("Folders")),
                string.Format("{0} progress. {1}", job, TotalItemProgress.GetMessage("Items")),
                string.Format("{0} progress. Data transferred: {1} bytes.", job, OrganizationGetTransferSize()),
            };
        }

        private ProgressCounter GetCounter(ProgressItemType type)
        {
            switch (type)
            {
                case ProgressItemType.Mailbox:
                    return TotalMailboxProgress;
                case ProgressItemType.Folder:
                    return TotalFolderProgress;
                case ProgressItemType.Item:
                    return TotalItemProgress;
                default:
                    throw new ArgumentOutOfRangeException("type", type, "Unknown progress item type.");
            }
        }

        private void OnFinished(ProgressItemType type)
        {
            if (type != ProgressItemType.Mailbox)
            {
                return;
            }
            var handler = CurrentMailboxFinishedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
