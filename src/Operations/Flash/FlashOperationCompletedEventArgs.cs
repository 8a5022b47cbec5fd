/*
 * Marks a flash step that finished successfully; carries only the step's state.
 */
namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperationCompletedEventArgs : FlashOperationEventArgs
    {
        public FlashOperationCompletedEventArgs(FlashOperationState state)
            : base(state)
        {
        }
    }
}
