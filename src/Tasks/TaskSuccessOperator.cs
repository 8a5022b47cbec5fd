namespace Jalterex.FirmwareUpdater.Tasks
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Operator for performing specified callback in the event of a successful task completion.
    /// </summary>
    public static class TaskSuccessOperator
    {
        /// <summary>
        /// Perform specified task only when target task was completed successfully.
        /// </summary>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task Success(this Task task, Action callback)
        {
            // Faulted or cancelled tasks pass through untouched and the callback is skipped. A
            // throwing callback turns success into a fault.
            return task.ContinueWith(x =>
            {
                if (x.Status == TaskStatus.RanToCompletion)
                {
                    try
                    {
                        callback();
                    }
                    catch (Exception e)
                    {
                        return TaskEx.FromException(e);
                    }
                }
                return x;
            }).Unwrap();
        }

        /// <summary>
        /// Perform specified task only when target task was completed successfully.
        /// </summary>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task Success(this Task task, Func<Task> callback)
        {
            // On success the callback's task becomes the result, so its fault or cancellation
            // replaces the success.
            return task.ContinueWith(x =>
            {
                if (x.Status == TaskStatus.RanToCompletion)
                {
                    try
                    {
                        return callback();
                    }
                    catch (Exception e)
                    {
                        return TaskEx.FromException(e);
                    }
                }
                return x;
            }).Unwrap();
        }

        /// <summary>
        /// Perform specified task only when target task was completed successfully.
        /// </summary>
        /// <typeparam name="T">Original task value type.</typeparam>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task<T> Success<T>(this Task<T> task, Action<T> callback)
        {
            // x.Result is read only in the RanToCompletion case, where it cannot throw.
            return task.ContinueWith(x =>
            {
                switch (x.Status)
                {
                    case TaskStatus.RanToCompletion:
                        try
                        {
                            callback(x.Result);
                            return x;
                        }
                        catch (Exception e)
                        {
                            return TaskEx.FromException<T>(e);
                        }
                    default:
                        return x;
                }
            }).Unwrap();
        }

        /// <summary>
        /// Perform specified task only when target task was completed successfully.
        /// </summary>
        /// <typeparam name="T">Original task value type.</typeparam>
        /// <param name="task">Original task.</param>
        /// <param name="callback">Callback function.</param>
        public static Task<T> Success<T>(this Task<T> task, Func<T, Task> callback)
        {
            return task.ContinueWith(x =>
            {
                switch (x.Status)
                {
                    case TaskStatus.RanToCompletion:
                        try
                        {
                            // The value is captured before the callback, so the returned task
                            // carries the original result and not anything from the callback task.
                            var value = x.Result;

                            // A cancelled callback task has a null Exception, so this yields a
                            // cancelled task rather than a faulted one. A faulted callback task
                            // hides the value.
                            return callback(value)
                                .ContinueWith(c => c.Status == TaskStatus.RanToCompletion ? TaskEx.FromResult(value) : TaskEx.FromException<T>(c.Exception))
                                .Unwrap();
                        }
                        catch (Exception e)
                        {
                            return TaskEx.FromException<T>(e);
                        }
                    default:
                        return x;
                }
            }).Unwrap();
        }
    }
}
