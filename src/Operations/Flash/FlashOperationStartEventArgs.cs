/*
 * Marks the start of a flash step; carries only the step's state.
 */
namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperationStartEventArgs : FlashOperationEventArgs
    {
        public FlashOperationStartEventArgs(FlashOperationState state)
            : base(state)
        {
        }
    }
}
