/*
 * Continuation helpers that transform the result of a successful Task<T>, either with a plain
 * function or with one that returns a further task.
 */
namespace Jalterex.FirmwareUpdater.Tasks
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Type maping operator over async task function
    /// </summary>
    internal static class TaskMapOperator
    {
        public static Task<TResult> Map<T, TResult>(this Task<T> task, Func<T, TResult> function)
        {
            return task.ContinueWith(x =>
            {
                if (x.Status == TaskStatus.RanToCompletion)
                {
                    try
                    {
                        return TaskEx.FromResult(function(x.Result));
                    }
                    catch (Exception e)
                    {
                        return TaskEx.FromException<TResult>(e);
                    }
                }
                // A cancelled source has no Exception, so null reaches FromException and yields a
                // cancelled task; a faulted source passes its AggregateException on as the new
                // fault.
                return TaskEx.FromException<TResult>(x.Exception);
            }).Unwrap();
        }

        public static Task<TResult> Map<T, TResult>(this Task<T> task, Func<T, Task<TResult>> function)
        {
            return task.ContinueWith(x =>
            {
                if (x.Status == TaskStatus.RanToCompletion)
                {
                    try
                    {
                        // The returned task is followed through Unwrap, so its outcome becomes the
                        // outcome of Map.
                        return function(x.Result);
                    }
                    catch (Exception e)
                    {
                        return TaskEx.FromException<TResult>(e);
                    }
                }
                return TaskEx.FromException<TResult>(x.Exception);
            }).Unwrap();
        }
    }
}
