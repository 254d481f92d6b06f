/*
 * Tracks backup progress at four levels (sites, lists, list items and files), each in its own
 * ProgressStatus. Totals are set first; each start then advances the current index by one, and
 * each end adds one to either the failed or the success count, depending on whether an exception
 * was passed. Every update locks the status object it changes, so updates at different levels
 * don't block each other.
 */
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;
using System;

namespace Pellara.Office365.SharePoint.Util
{
    public class ProgressHelper
    {
        /// <summary>
        /// The status objects are public, so outside code that locks the same instance serializes
        /// with the updates made here.
        /// </summary>
        public readonly ProgressStatus TotalSiteProgressStatus = new ProgressStatus();
        public readonly ProgressStatus TotalListProgressStatus = new ProgressStatus();
        public readonly ProgressStatus TotalListItemProgressStatus = new ProgressStatus();
        public readonly ProgressStatus TotalFileProgressStatus = new ProgressStatus();

        internal void SetTotalListCount(int listCount)
        {
            lock (TotalListProgressStatus)
            {
                TotalListProgressStatus.SetTotalCountBase(listCount);
            }
        }

        internal void SetTotalWebCount(int webCount)
        {
            lock (TotalSiteProgressStatus)
            {
                TotalSiteProgressStatus.SetTotalCountBase(webCount);
            }
        }

        internal void SetWebRunning(UriEx uri, IArcWeb parentWeb)
        {
            lock (TotalSiteProgressStatus)
            {
                // A start that is never followed by an end leaves the current index ahead of
                // success plus failed, for example 5 started with 3 succeeded and 1 failed.
                TotalSiteProgressStatus.AddToCurrentIndexBase(1);
            }
        }

        internal void SetWebRunningEnd(UriEx uri, IArcWeb parentWeb, Exception e)
        {
            lock (TotalSiteProgressStatus)
            {
                // A null exception counts as success, and any non-null exception counts as one
                // failure.
                if (e != null)
                    TotalSiteProgressStatus.AddToFailedCount(1);
                else
                    TotalSiteProgressStatus.AddToSuccessCount(1);
            }
        }

        internal void SetListStart(IArcWeb web, IArcList list)
        {
            lock (TotalListProgressStatus)
            {
                TotalListProgressStatus.AddToCurrentIndexBase(1);
            }
        }

        internal void SetListEnd(IArcWeb web, IArcList list, Exception e)
        {
            lock (TotalListProgressStatus)
            {
                if (e != null)
                    TotalListProgressStatus.AddToFailedCount(1);
                else
                    TotalListProgressStatus.AddToSuccessCount(1);
            }
        }
    }
}
