/*
 * Sends the single byte 0x04 and waits up to 20 seconds for a reply that is exactly ACK followed
 * by "C". It returns whether that reply arrived.
 */
using System;
using System.Text.RegularExpressions;
using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    public sealed class TransmitEndOfTransmissionOperation : Operation<Boolean>
    {
        private static readonly Regex Regex = new Regex("^\u0006C$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public override Boolean TryExecute(IPortHandler handler)
        {
            using (var cts = TimeCancellation.FromMilliseconds(20000))
            {
                return handler.TryExecute("\x04", Regex, cts.Token) != null;
            }
        }
    }
}
