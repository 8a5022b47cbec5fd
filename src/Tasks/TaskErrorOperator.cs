namespace Jalterex.FirmwareUpdater.Tasks
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Operator for executing callback after unsuccessful task completion.
    /// </summary>
    public static class TaskErrorOperator
    {
        /// <summary>
        /// Flatten then GetBaseException unwraps nested AggregateExceptions, so callbacks get the
        /// inner exception. Returns null for successful or cancelled tasks, which skips the
        /// callback.
        /// </summary>
        private static Exception GetException(this Task task)
        {
            var exception = task.Exception;
            if (exception != null)
            {
                return exception.Flatten().GetBaseException();
            }
            return null;
        }

        /// <summary>
        /// Invokes callback invover unsuccessful task.
        /// </summary>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task Error(this Task task, Action<Exception> callback)
        {
            // The callback runs only for faulted tasks. The original task is returned, so its
            // fault still propagates after the callback. If the callback throws, that exception
            // replaces the original one.
            return task.ContinueWith(x =>
            {
                try
                {
                    var exception = x.GetException();
                    if (exception != null)
                    {
                        callback(exception);
                    }
                    return x;
                }
                catch (Exception e)
                {
                    return TaskEx.FromException(e);
                }
            }).Unwrap();
        }

        /// <summary>
        /// Invokes callback invoke over unsuccessful task.
        /// </summary>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task Error(this Task task, Func<Exception, Task> callback)
        {
            // After a fault, the callback's task replaces the original. A callback task that
            // succeeds turns the fault into success.
            return task.ContinueWith(x =>
            {
                try
                {
                    var exception = x.GetException();
                    if (exception != null)
                    {
                        return callback(exception);
                    }
                    return x;
                }
                catch (Exception e)
                {
                    return TaskEx.FromException(e);
                }
            }).Unwrap();
        }

        /// <summary>
        /// Invokes callback invoke over unsuccessful task.
        /// </summary>
        /// <typeparam name="T">Task value type.</typeparam>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task<T> Error<T>(this Task<T> task, Action<Exception> callback)
        {
            // The original task is returned, so its value or fault carries on unchanged unless the
            // callback throws.
            return task.ContinueWith(x =>
            {
                try
                {
                    var exception = x.GetException();
                    if (exception != null)
                    {
                        callback(exception);
                    }
                    return x;
                }
                catch (Exception e)
                {
                    return TaskEx.FromException<T>(e);
                }
            }).Unwrap();
        }

        /// <summary>
        /// Invokes callback invoke over unsuccessful task.
        /// </summary>
        /// <typeparam name="T">Task value type.</typeparam>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task<T> Error<T>(this Task<T> task, Func<Exception, Task> callback)
        {
            return task.ContinueWith(x =>
            {
                try
                {
                    var exception = x.GetException();
                    if (exception != null)
                    {
                        // Waits for the callback task whatever its outcome, then yields the
                        // original faulted task. The original error still propagates, and the
                        // callback task's own failure does not change the result.
                        return callback(exception).ContinueWith(_ => x).Unwrap();
                    }
                    return x;
                }
                catch (Exception e)
                {
                    return TaskEx.FromException<T>(e);
                }
            }).Unwrap();
        }
    }
}
