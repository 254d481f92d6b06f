using System;
using System.Collections.Generic;

namespace Pellara.Office365.Exchange.Progress
{
    /// <summary>
    /// Data of the running job that the log lines and log file names carry.
    /// </summary>
    public static class ThreadData
    {
        [ThreadStatic]
        private static string _parentThreadId;

        /// <summary>
        /// Id of the thread that handed the current work to this thread (written in each log line of this thread).
        /// </summary>
        public static string ParentThreadId
        {
            get { return _parentThreadId; }
            set { _parentThreadId = value; }
        }

        /// <summary>
        /// Id of the job the agent runs (set by the COM call SetJobInfo).
        /// </summary>
        public static string JobId { get; set; }

        /// <summary>
        /// Suffix of the log file name of the current job, for example "SP365_Backup_12".
        /// </summary>
        public static string LogFileNameSuffix { get; set; }

        /// <summary>
        /// For tests: when not empty, only the SharePoint webs whose titles it holds are backed up.
        /// </summary>
        public static readonly TestNameFilter TestBackupSpWebs = new TestNameFilter();

        /// <summary>
        /// For tests: when not empty, only the SharePoint lists whose titles it holds are backed up.
        /// </summary>
        public static readonly TestNameFilter TestBackupSpLists = new TestNameFilter();

        /// <summary>
        /// Names (case-insensitive) mapped to a value; the filter is on when it holds any name.
        /// </summary>
        public class TestNameFilter : Dictionary<string, string>
        {
            public TestNameFilter() : base(StringComparer.OrdinalIgnoreCase)
            {
            }

            public bool IsEnable()
            {
                return Count > 0;
            }
        }
    }
}
