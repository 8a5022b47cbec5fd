/*
 * Runs a value-producing function on a control's UI thread and exposes its result, fault or
 * cancellation as a Task<T>. A call from the UI thread runs the function at once, while a call
 * from another thread queues it with BeginInvoke and returns before it runs.
 */
namespace Jalterex.FirmwareUpdater.Helpers
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Operator for invoking provided functor on UI thread.
    /// </summary>
    public static class EvaluateAsyncOperator
    {
        /// <summary>
        /// Invokes provided functor on UI thread asynchronously.
        /// </summary>
        /// <typeparam name="T">Return type.</typeparam>
        /// <param name="control">Control to work with.</param>
        /// <param name="action">Provided functor.</param>
        /// <returns>Ignored task.</returns>
        public static Task<T> EvaluateAsync<T>(this Control control, Func<T> action)
        {
            var completion = new TaskCompletionSource<T>();
            try
            {
                // A missing or disposed control gives a cancelled task rather than a fault, which
                // keeps it apart from a failing function.
                if (control == null || control.IsDisposed)
                {
                    completion.TrySetCanceled();
                }
                else if (control.InvokeRequired == false)
                {
                    var result = action();
                    completion.TrySetResult(result);
                }
                else
                {
                    control.BeginInvoke(new Action(() =>
                    {
                        // This body runs later on the UI thread, outside the outer catch, so its
                        // exceptions must be captured into the task here.
                        try
                        {
                            var result = action();
                            completion.TrySetResult(result);
                        }
                        catch (Exception e)
                        {
                            completion.TrySetException(e);
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                // Catches a throw from the synchronous call or from BeginInvoke itself.
                completion.TrySetException(e);
            }

            return completion.Task;
        }
    }
}
