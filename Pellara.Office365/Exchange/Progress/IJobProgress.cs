using Pellara.Office365.Log;
using System;
using System.Threading;
namespace Pellara.Office365.Exchange.Progress
{
    public delegate void ReportProgressDel(JobProgressEventArgs args);
    public delegate void ReportActiveLog(JobReportActivityLogArgs args);
    /// <summary>
    /// writeSize is an int, so a single report is limited to int.MaxValue.
    /// </summary>
    public delegate void ReportTransferDataSizeDel(int writeSize);
    public delegate void CheckJobCanceledDel();
    public delegate void ReportProgressPercentDel();

    /// <summary>
    /// Combines IProgress&lt;double&gt; percent reporting with logging, cancellation and waiting
    /// for task completion; implementations must be disposed.
    /// </summary>
    public interface IJobProgress : IProgress<double>, IDisposable
    {
        /// <summary>
        /// will output log to ARCProgress.log
        /// </summary>
        void Report(string format, params object[] args);

        /// <summary>
        /// will output log to ARCProgress.log, with LogLevel filter
        /// </summary>
        void Report(LogLevel logLevel, string format, params object[] args);

        /// <summary>
        /// will output log to ARCProgress.log
        /// </summary>
        void ReportPhase(JobProgressEventArgs progress);

        /// <summary>
        /// for drainsvr,and will write to activity log.
        /// </summary>
        void ReportActiveLog(JobReportActivityLogArgs activityLog, bool isWriteToActivityLog = true);
        void CheckJobCanceled();
        bool IsJobCanceled();
        void SetCanceled();

        event ReportProgressDel ReportProgressEvent;
        /// <summary>
        /// for drainsvr activity log
        /// </summary>
        event ReportActiveLog ReportActiveLogEvent;
        event ReportTransferDataSizeDel ReportTransferDataSizeEvent;
        event CheckJobCanceledDel CheckJobCanceledEvent;
        /// <summary>
        /// it is incommon as the progress event
        /// it will call very use frequently
        /// Always used to job status check.
        /// </summary>
        event ReportProgressPercentDel ReportProgressPercentEvent;

        void ReportTransferDataSize(int writeSize);
        /// <summary>
        /// for real time progress report.
        /// </summary>
        void UpdateRealTimeProgressToUI();
        /// <summary>
        /// The Job Type
        /// </summary>
        JobType JobType { get; set; }

        TotalProgress TotalProgress { get; set; }

        void SetTaskFinished();

        /// <summary>
        /// must after ISyncContext.SetTaskFinished()
        /// </summary>
        void WaitAllTaskFinished(AutoResetEvent autoEvent);

        /// <summary>
        /// will exec com thread, and not report to ui.
        /// </summary>
        /// <param name="comActionInWorkThread"></param>
        /// <param name="actionName">this string is for diag</param>
        void UpdateComEvent(Action comActionInWorkThread,string actionName);

        void SetCurrentThreadId(int managedThreadId);
    }

    public enum BackupPhase : ushort
    {
        WRPJOB_PHASE_BASE = 0x5000,
        /// <summary>
        /// Phase codes are offsets from the base: 0x5000 + 32 = 0x5020. The ushort base type keeps
        /// every code within 0 to 65535.
        /// </summary>
        WRPJOB_PHASE_BACKUP_OFFICE35_MAILBOX = WRPJOB_PHASE_BASE + 32
    }

    public enum ProgressItemType
    {
        Mailbox,
        Folder,
        Item
    }

    /// <summary>
    /// Stored in a byte, so values must stay within 0 to 255.
    /// </summary>
    public enum CompleteStatus : byte
    {
        Failed = 0,
        Successful = 1,
        PatialComplete = 2,
        /// <summary>
        ///  mean destination is no enough space.
        /// </summary>
        NoSpace = 3,
    }

    /// <summary>
    /// RestoreBrowser and GetUser take 2 and 3 implicitly; the aliases all equal Backup, which is
    /// 0.
    /// </summary>
    public enum JobType
    {
        Backup = 0,
        Restore = 1,
        RestoreBrowser,
        GetUser,
        JobBackup = Backup, BackupJob = Backup, BACKUP = Backup,
    }

    /// <summary>
    /// the log enum will write into database, if add new enum, please add it in the end.
    /// </summary>
    public enum JobActivityLogType
    {
        /// <summary>
        /// Values are implicit, from AFINFO = 0 through AUTOUPDATE_AFERROR = 5; inserting or
        /// reordering members would change the meaning of stored rows.
        /// </summary>
        AFINFO,
        AFWARNING,
        AFERROR,
        AUTOUPDATE_AFINFO,
        AUTOUPDATE_AFWARNING,
        AUTOUPDATE_AFERROR
    }
}
