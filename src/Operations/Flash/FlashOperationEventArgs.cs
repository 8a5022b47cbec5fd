/*
 * Base for the flash notification arguments; it holds the step in which the notification arose, so
 * handlers can switch on State.
 */
using System;

namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public abstract class FlashOperationEventArgs : EventArgs
    {
        private readonly FlashOperationState _state;

        protected FlashOperationEventArgs(FlashOperationState state)
        {
            _state = state;
        }


        public FlashOperationState State
        {
            get { return _state; }
        }
    }
}
