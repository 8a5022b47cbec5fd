/*
 * Marks a flash step whose delegate returned false rather than throwing.
 */
namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperationFailedEventArgs : FlashOperationEventArgs
    {
        public FlashOperationFailedEventArgs(FlashOperationState state)
            : base(state)
        {
        }
    }
}
