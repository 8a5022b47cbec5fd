/*
 * Notification argument for a flash step that threw; RaiseError builds it with the caught
 * exception alongside the step's state.
 */
using System;

namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperationErrorEventArgs : FlashOperationEventArgs
    {
        private readonly Exception _exception;

        public FlashOperationErrorEventArgs(FlashOperationState state, Exception exception)
            : base(state)
        {
            _exception = exception;
        }


        /// <summary>
        /// The exception caught while running the step.
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
        }
    }
}
