/*
 * Defines the outcome states of a queued task and the read-only view of it that callers receive,
 * plus an internal extension that lets the task manager start a task and record its failure.
 */
using System;

namespace Pellara.Office365.Concurrent
{
    public enum ExecuteResult
    {
        None,
        Success,
        Failed,
        Canceled
    }

    public interface IExecuteTask
    {
        string TaskName { get; }
        Exception TaskException { get; }
        ExecuteResult TaskResult { get; }
        TaskType TaskType { get; }
    }

    internal interface IExecuteTaskEx : IExecuteTask
    {
        void Run();
        void SetException(Exception e);
    }
}
