using System;

namespace Pellara.Office365.Exchange.Progress
{
    /// <summary>
    /// Index and TotalCount default to -1 rather than 0 unless the sender assigns them. Phase is
    /// logged in hex by ReportPhase.
    /// </summary>
    public class JobProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Index of second level phase.
        /// </summary>
        public int Index = -1;
        /// <summary>
        /// Current job phase.
        /// </summary>
        public int Phase;
        /// <summary>
        /// Progress percent in second level.
        /// </summary>
        public double ProgressPercent;
        /// <summary>
        /// Count of second level phase.
        /// </summary>
        public int TotalCount = -1;
        /// <summary>
        /// Current phase name.
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// Message for current phase.
        /// </summary>
        public string Message;
    }
}
