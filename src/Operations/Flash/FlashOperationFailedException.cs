/*
 * Exception with a fixed message for a failed flash operation; takes no inner exception.
 */
using System;

namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperationFailedException : Exception
    {
        public FlashOperationFailedException()
            : base("Flashing operation has failed.")
        {
        }
    }
}
