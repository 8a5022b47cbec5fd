/*
 * Progress notification for a step, carrying a zero-based index and a total count; during data
 * transmission the index runs from 0 to count minus 1 as each packet succeeds.
 */
using System;

namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperationProgressEventArgs : FlashOperationEventArgs
    {
        private readonly Int32 _index;
        private readonly Int32 _count;

        public FlashOperationProgressEventArgs(FlashOperationState state, Int32 index, Int32 count)
            : base(state)
        {
            _index = index;
            _count = count;
        }


        public Int32 Index
        {
            get { return _index; }
        }

        public Int32 Count
        {
            get { return _count; }
        }
    }
}
