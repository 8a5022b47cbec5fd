namespace Jalterex.FirmwareUpdater.Tasks
{
    public static partial class TaskEx
    {
        /// <summary>
        /// The result of tasks that carry no value.
        /// </summary>
        private struct Empty
        {
        }
    }
}
