namespace Jalterex.FirmwareUpdater.Helpers
{
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Operator for displaying message boxes on UI thread.
    /// </summary>
    public static class DisplayErrorOperator
    {
        /// <summary>
        /// Displays error message asynchronously.
        /// </summary>
        /// <param name="control">Message box owner.</param>
        /// <param name="message">Message text.</param>
        /// <param name="title">Message title.</param>
        /// <returns>Ignored async task.</returns>
        public static Task DisplayErrorAsync(this Control control, string message, string title = null)
        {
            // A null title falls back to "Error". The synchronous DisplayError passes a null title
            // through unchanged.
            title = title ?? "Error";
            // Runs through InvokeAsync, so it can be called from worker threads. A null or
            // disposed owner completes the task without showing anything.
            return control.InvokeAsync(() => DisplayError(control, message, title));
        }

        /// <summary>
        /// Displays error message.
        /// </summary>
        /// <param name="control">Message box owner.</param>
        /// <param name="message">Message text.</param>
        /// <param name="title">Message title.</param>
        public static void DisplayError(this Control control, string message, string title = null)
        {
            // Blocks until the user closes the box. It must run on the owner's UI thread.
            MessageBox.Show(control, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
