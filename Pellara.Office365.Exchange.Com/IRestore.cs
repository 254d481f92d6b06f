using System.Runtime.InteropServices;

namespace Pellara.Office365.Exchange.Com
{
    /// <summary>
    /// The COM interface of the restore classes (RestoreForCom, RestoreForComMFA): the agent adds its listener, calls
    /// Restore, then reads the counters and CompleteStatus (0 failed, 1 success, 2 partial success). The agent's interface
    /// ids are not known here: regasm derives them from the names.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRestore
    {
        void Restore([MarshalAs(UnmanagedType.LPWStr)] string dataFolder, [MarshalAs(UnmanagedType.LPWStr)] string catalogFolder,
            [MarshalAs(UnmanagedType.LPWStr)] string restoreXml, int restoreLocationType, int restoreExistType);

        void AddListener(IProgressEvent listener);

        uint TotalMailboxCount { get; set; }

        uint TotalFolderCount { get; set; }

        uint TotalItemCount { get; set; }

        ulong TotalItemSize { get; set; }

        ulong TotalFailedCount { get; set; }

        byte CompleteStatus { get; set; }

        uint TotalSkipItemCount { get; set; }

        uint TotalSkipFolderCount { get; set; }
    }

    /// <summary>What the restore tells the agent while it runs (the COM source interface of the restore classes).</summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IProgressEvent
    {
        void OnReportTransferDataSize(int writeSize);

        void OnProgressChanged(int phase, double progressPercent, [MarshalAs(UnmanagedType.LPWStr)] string message,
            [MarshalAs(UnmanagedType.LPWStr)] string displayName, int index, int totalCount);

        /// <summary>True when the agent wants the job to stop.</summary>
        bool CheckJobCanceled();

        void OnShowMessageToActiveLog(int logType, int messageId, [MarshalAs(UnmanagedType.LPWStr)] string message,
            [MarshalAs(UnmanagedType.LPWStr)] string arg1, [MarshalAs(UnmanagedType.LPWStr)] string arg2, [MarshalAs(UnmanagedType.LPWStr)] string arg3);
    }

    /// <summary>The values of CompleteStatus.</summary>
    public enum RestoreResult : byte
    {
        Failed = 0,
        Success = 1,
        PartialSuccess = 2,
    }

    /// <summary>The log types of the messages RestoreForCom writes to the activity log (RestoreForComMFA writes the same numbers).</summary>
    public enum ActivityLogType
    {
        Info = 0,
        Error = 1,
    }
}
