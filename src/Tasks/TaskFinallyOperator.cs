namespace Jalterex.FirmwareUpdater.Tasks
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Invokes the specified callback function at task completion.
    /// </summary>
    public static class TaskFinallyOperator
    {
        /// <summary>
        /// Invokes the specified callback function at task completion.
        /// </summary>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task Finally(this Task task, Action callback)
        {
            // The callback runs for any outcome. The original result, fault or cancellation is
            // kept unless the callback throws, in which case its exception replaces it.
            return task.ContinueWith(x =>
            {
                try
                {
                    callback();
                    return x;
                }
                catch (Exception e)
                {
                    return TaskEx.FromException(e);
                }
            }).Unwrap();
        }

        /// <summary>
        /// Invokes the specified callback function at task completion.
        /// </summary>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task Finally(this Task task, Func<Task> callback)
        {
            // The original outcome is kept only when the cleanup task succeeds; otherwise the
            // cleanup task's fault or cancellation replaces it.
            return task.ContinueWith(x =>
            {
                try
                {
                    return callback()
                        .ContinueWith(c => c.Status == TaskStatus.RanToCompletion ? x : TaskEx.FromException(c.Exception))
                        .Unwrap();
                }
                catch (Exception e)
                {
                    return TaskEx.FromException(e);
                }
            }).Unwrap();
        }

        /// <summary>
        /// Invokes the specified callback function at task completion.
        /// </summary>
        /// <typeparam name="T">Original task value type.</typeparam>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task<T> Finally<T>(this Task<T> task, Action callback)
        {
            // The original task is returned after the callback, so its value is kept. A throwing
            // callback turns it into a fault.
            return task.ContinueWith(x =>
            {
                try
                {
                    callback();
                    return x;
                }
                catch (Exception e)
                {
                    return TaskEx.FromException<T>(e);
                }
            }).Unwrap();
        }

        /// <summary>
        /// Invokes the specified callback function at task completion.
        /// </summary>
        /// <typeparam name="T">Original task value type.</typeparam>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task<T> Finally<T>(this Task<T> task, Func<Task> callback)
        {
            return task.ContinueWith(x =>
            {
                try
                {
                    // The original task is kept only when the cleanup task succeeds. A cancelled
                    // cleanup task has a null Exception, so the result is cancelled. A faulted one
                    // replaces the original outcome.
                    return callback()
                        .ContinueWith(c => c.Status == TaskStatus.RanToCompletion ? x : TaskEx.FromException<T>(c.Exception))
                        .Unwrap();
                }
                catch (Exception e)
                {
                    return TaskEx.FromException<T>(e);
                }
            }).Unwrap();
        }
    }
}
