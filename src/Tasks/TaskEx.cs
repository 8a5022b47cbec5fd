namespace Jalterex.FirmwareUpdater.Tasks
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// This operator provides a collection of methods for building instances of Task
    /// </summary>
    public static partial class TaskEx
    {
        /// <summary>
        /// Instance of task that is completed with the result.
        /// </summary>
        public static readonly Task Completed = FromResult(default(Empty));

        /// <summary>
        /// Create task result.
        /// </summary>
        /// <typeparam name="T">Task result value type.</typeparam>
        /// <param name="value">Result value.</param>
        public static Task<T> FromResult<T>(T value)
        {
            // Returns a task that is already complete, so continuations chained on it are
            // scheduled at once.
            var source = new TaskCompletionSource<T>();
            source.SetResult(value);
            return source.Task;
        }

        /// <summary>
        /// Gets Task instance which represent canceled task.
        /// </summary>
        public static Task Cancelled()
        {
            // Every call returns the same cached task object.
            return Cache<Empty>.Cancelled.Task;
        }

        /// <summary>
        /// Gets Task instance which represent canceled task.
        /// </summary>
        /// <typeparam name="T">Task result value type.</typeparam>
        public static Task<T> Cancelled<T>()
        {
            return Cache<T>.Cancelled.Task;
        }

        /// <summary>
        /// Creates a task ss a result of exception.
        /// </summary>
        /// <param name="exception">Exception to complete task</param>
        /// <returns>Task excepted by exception.</returns>
        public static Task FromException(Exception exception = null)
        {
            // A null exception gives a cancelled task instead of a fault. Passing the Exception of
            // a cancelled task therefore keeps it cancelled.
            if (exception == null)
            {
                return Cache<Empty>.Cancelled.Task;
            }

            var source = new TaskCompletionSource<Empty>();
            source.SetException(exception);
            return source.Task;
        }

        /// <summary>
        /// Creates a task ss a result of exception.
        /// </summary>
        /// <param name="exception">Exception to complete task</param>
        /// <returns>Task excepted by exception.</returns>
        public static Task<T> FromException<T>(Exception exception = null)
        {
            // Same rule as the non-generic form: null maps to the cached cancelled Task<T>.
            if (exception == null)
            {
                return Cache<T>.Cancelled.Task;
            }

            var source = new TaskCompletionSource<T>();
            source.SetException(exception);
            return source.Task;
        }

        /// <summary>
        /// Cache instance of completed tasks for entercepting result allocations.
        /// </summary>
        /// <typeparam name="T">Task result value type.</typeparam>
        private static class Cache<T>
        {
            /// <summary>
            /// Cached instance of cancelled tasks.
            /// </summary>
            public static class Cancelled
            {
                /// <summary>
                /// One cancelled task per T. It is created on first access and then shared by every
                /// caller.
                /// </summary>
                public static readonly Task<T> Task;

                // the explicit static constructor makes 'Task' lazily instantiated; do not mark it as BeforeFieldInit (C# compiler marks them as BeforeFieldInit by default)
                static Cancelled()
                {
                    var source = new TaskCompletionSource<T>();
                    source.SetCanceled();
                    Task = source.Task;
                }
            }
        }
    }
}
