/*
 * Sends one prebuilt packet's bytes to the port and then waits for the acknowledgement chosen at
 * construction. Writes may be partial, so the loop moves through the buffer by the count each
 * write reports. The whole send and the reply read share one 20-second cancellation. The result is
 * true only if every byte went out and the expected reply matched.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Packets;

namespace Jalterex.FirmwareUpdater.Operations
{
    public sealed class TransmitPacketOperation : Operation<Boolean>
    {
        /// <summary>
        /// Neither pattern is anchored, so either reply counts wherever it appears in the text
        /// read.
        /// </summary>
        private static readonly Regex AckWithCRegex = new Regex("\u0006C", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex AckRegex = new Regex("\x06", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly PacketBuffer _packet;
        private readonly Regex _regex;

        public TransmitPacketOperation(PacketBuffer packet, PacketOperationResult type)
        {
            _packet = packet;
            // The reply pattern is picked once here, so an unsupported type throws when the
            // operation is built, not when it runs.
            _regex = SelectResponseExpression(type);
        }

        public override Boolean TryExecute(IPortHandler handler)
        {
            using (var cts = TimeCancellation.FromMilliseconds(20000))
            {
                var buffer = _packet.Buffer;

                var position = 0;

                // Writes repeat until the whole frame is sent; writes that send nothing retry after
                // 1 ms, until the 20 s timeout.
                while (position < buffer.Length && !cts.Token.IsCancellationRequested)
                {
                    var length = handler.TryWrite(buffer, position, buffer.Length - position);
                    if (length > 0)
                    {
                        position += length;
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }

                // The 20 s timeout covers the writes and the wait for the reply together.
                return position == buffer.Length && handler.TryRead(_regex, cts.Token) != null;
            }
        }

        private static Regex SelectResponseExpression(PacketOperationResult type)
        {
            switch (type)
            {
                case PacketOperationResult.AckWithC: return AckWithCRegex;
                case PacketOperationResult.Ack: return AckRegex;
                // Only AckWithC and Ack are accepted; any other value throws
                // NotSupportedException.
                default: throw new NotSupportedException();
            }
        }
    }
}
