/*
 * Twenty-one notification codes numbered 0 to 20 in declared order, so inserting a member shifts
 * every later value.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum NotifyCode
    {
        Default,
        ParseComplete,
        ExpandRoot,
        QueryNotFound,
        IndexComplete,
        IndexStarted,
        NoDataToRecover,
        ShowSearch,
        HideSearch,
        CanRecoverOnParse,
        LastPreviewByType,
        LastPreviewByIndex,
        NoMoreMemory,
        /// <summary>
        /// ConnectionIsLost is 13, ConnectionRestored is 14 and ConnectionBreak is 15.
        /// </summary>
        ConnectionIsLost,
        ConnectionRestored,
        ConnectionBreak,
        FileLost,
        RequestPassword,
        LogsAreNotFound,
        CloseFile,
        IncompatibleLogs
    }
}
