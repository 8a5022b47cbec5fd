/*
 * Event data carrying only a busy flag; the private constructor leaves Busy and NotBusy as the
 * only two instances.
 */
using System;

namespace Jalterex.FirmwareUpdater
{
    public sealed class BusyEventArgs : EventArgs
    {
        public static readonly BusyEventArgs Busy = new BusyEventArgs(true);

        public static readonly BusyEventArgs NotBusy = new BusyEventArgs(false);

        private BusyEventArgs(Boolean isBusy)
        {
            IsBusy = isBusy;
        }

        public Boolean IsBusy { get; }
    }
}
