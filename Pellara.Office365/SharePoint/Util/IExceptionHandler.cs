/*
 * Central exception policy for a running task. It decides whether a failure should be retried and
 * whether a run of failures ends the task, and it exposes cancellation both as a flag and as a
 * CancellationToken. It also classifies exceptions, as file-not-found or through an ExistReason,
 * and turns an exception into a MessageInfo for the activity log.
 */
using System;

namespace Pellara.Office365.SharePoint.Util
{
    using Pellara.Office365.Exchange.Ex;
    using Pellara.Office365.Log;
    using Pellara.Office365.Util;
    using Microsoft.SharePoint.Client;
    using System.Threading;


    public interface IExceptionHandler
    {
        bool Retry(Exception ex);

        /// <summary>
        /// 是否认为Task已经Terminate
        /// 只有在连续抛出多次异常但没有重试的前提下，才能调用该方法
        /// 否则，服务被使用者Terminate掉，服务就变得不可用
        /// </summary>
        bool TerminateTask(Exception ex);

        /// <summary>
        /// 认为Task已经Terminate
        /// 如果RunningStatus不是TerminatingWithException，调用此方法，会报错
        /// </summary>
        void IsTerminateTask();

        /// <summary>
        /// Job取消
        /// </summary>
        void CancelTask();

        /// <summary>
        /// Job是否已被取消
        /// 调用该方法，不会导致ActivityLog表中增加一条记录
        /// </summary>
        bool GetCanceledFlag();

        /// <summary>
        /// Job被取消
        /// 调用该方法，会导致ActivityLog表中增加一条记录，同时launcher返回状态为canceled
        /// 在认为发生了IO异常时，调用该方法
        /// </summary>
        void IsCanceled();

        /// <summary>
        /// 判断Exception原因
        /// </summary>
        bool GetExistReason(out ExistReason existReason);

        /// <summary>
        /// Token form of the cancellation state that GetCanceledFlag reports as a bool.
        /// </summary>
        CancellationToken GetCancelToken();

        bool IsFileNotFound(Exception e);

        /// <summary>
        /// messageID defaults to empty, args carry extra message values, and resourceType is a
        /// ResouceType such as Web or List.
        /// </summary>
        MessageInfo GetActivityLogInfo(Exception e, string rootUrl, ResouceType resourceType, string messageID = "", params object[] args);
    }
}
