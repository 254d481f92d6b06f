namespace Pellara.Office365.SharePoint.Protect.Backup
{
    /// <summary>
    /// 备份结果类型
    /// </summary>
    public enum BackupResult
    {
        /// <summary>
        /// 备份结果：失败
        /// </summary>
        Failed,

        /// <summary>
        /// 备份结果：成功，但是有警告
        /// </summary>
        CompletedWithWarning,

        /// <summary>
        /// 备份结果：成功 
        /// </summary>
        Success,

        /// <summary>
        /// The aliases share the three values and compare equal to them. ToString of a shared value
        /// may return any of its names.
        /// </summary>
        Fail = Failed,
        Complete = Success, Succeeded = Success, SUCCESS = Success, PartialSucceeded = CompletedWithWarning, PARTIAL = CompletedWithWarning, FAILURE = Failed,
    }
}
