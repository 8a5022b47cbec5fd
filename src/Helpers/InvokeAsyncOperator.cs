/*
 * Runs an action on a control's UI thread and reports its completion as a Task, running it at once
 * when already on that thread and queuing it through BeginInvoke otherwise.
 */
namespace Jalterex.FirmwareUpdater.Helpers
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Operator for invoking provided functor on UI thread.
    /// </summary>
    public static class InvokeAsyncOperator
    {
        /// <summary>
        /// Invokes provided functor on UI thread asynchronously.
        /// </summary>
        /// <param name="control">Control to work with.</param>
        /// <param name="action">Provided functor.</param>
        /// <returns>Ignored task.</returns>
        public static Task InvokeAsync(this Control control, Action action)
        {
            // The byte source only supplies a Task; the 0 results carry no meaning.
            var completion = new TaskCompletionSource<byte>();
            try
            {
                // Unlike EvaluateAsync, a missing or disposed control completes successfully, so
                // DisplayErrorAsync quietly shows no message box.
                if (control == null || control.IsDisposed)
                {
                    completion.TrySetResult(0);
                }
                else if (control.InvokeRequired == false)
                {
                    action();
                    completion.TrySetResult(0);
                }
                else
                {
                    control.BeginInvoke((Action)(() =>
                    {
                        // The queued action runs after this method has returned, so its exception
                        // is captured here and surfaces as a fault of the returned task.
                        try
                        {
                            action();
                            completion.TrySetResult(0);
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
                completion.TrySetException(e);
            }

            return completion.Task;
        }
    }
}
