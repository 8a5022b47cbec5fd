/*
 * Flashes a firmware image over a port handler as a fixed chain of steps: open, build packets,
 * enter boot mode, send the header, send the data packets, send end of transmission, send the
 * final packet, close, then wait for update completion. Each step reports its start and outcome
 * through the shared FlashOperationEvents, and the chain stops at the first step that returns
 * false. The packet list built by TryCreatePackets is shared state that the header, data and
 * last-packet steps all index into, so it must run before them.
 */
using System;
using System.Collections.Generic;
using Jalterex.Firmware;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Packets;

namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperation : Operation<Boolean>
    {
        private readonly FlashOperationEvents _events;

        private readonly String _filename;
        private readonly FrameContainer _container;

        /// <summary>
        /// Set by TryCreatePackets; index 0 is the header, the last index is the final packet, and
        /// everything between is data.
        /// </summary>
        private IList<PacketBuffer> _packets;

        public FlashOperation(String filename, FrameContainer container, FlashOperationEvents events)
        {
            _filename = filename;
            _container = container;
            _events = events;
        }


        private Boolean TryOpen(IPortHandler handler)
        {
            // Opening port
            return _events.Execute(FlashOperationState.OpenPort, handler.TryOpen);
        }

        private Boolean TryCreatePackets(IPortHandler handler)
        {
            // Reset packets before parsing
            _packets = null;

            // Creating packets
            return _events.Execute(FlashOperationState.CreatePackets, () =>
                {
                    var packets = PacketBuffer.FromFile(handler.DeviceType, _filename, _container.Image);

                    _packets = packets;

                    // A null or empty list fails the step, so the steps that index _packets never
                    // run.
                    return (packets != null) && (packets.Count > 0);
                }
            );
        }

        private Boolean TryEnterBootMode(IPortHandler handler)
        {
            var operation = new EnterBootModeOperation(4);

            // Only an Ok result counts as success; any other EnterBootModeOperation.Result fails
            // the step.
            return _events.Execute(FlashOperationState.EnterBootMode, () =>
                (handler.TryExecute(operation) == EnterBootModeOperation.Result.Ok)
            );
        }

        private Boolean TryTransmitHeader(IPortHandler handler)
        {
            var operation = new TransmitPacketOperation(_packets[0], PacketOperationResult.AckWithC);

            return _events.Execute(FlashOperationState.Header, () =>
                handler.TryExecute(operation)
            );
        }

        private Boolean TryTransmitData(IPortHandler handler)
        {
            // Raises its own start, failed and completed notifications instead of using Execute,
            // so it can report progress after each packet.
            _events.RaiseStart(FlashOperationState.Transmit);
            try
            {
                var packets = _packets;

                // Data packets are indices 1 to Count-2; for example 5 packets give n = 4, indices
                // 1 to 3, count = 3, and progress 0, 1, 2 of 3. With 2 packets the loop does not
                // run.
                var n = packets.Count - 1;
                var count = n - 1;

                for (var index = 1; index < n; index++)
                {
                    if (handler.TryExecute(new TransmitPacketOperation(packets[index], PacketOperationResult.Ack)) == false)
                    {
                        _events.RaiseFailed(FlashOperationState.Transmit);

                        return false;
                    }

                    _events.RaiseProgress(FlashOperationState.Transmit, index - 1, count);
                }

                _events.RaiseCompleted(FlashOperationState.Transmit);

                return true;
            }
                #region Catch Exceptions
            catch (Exception ex)
            {
                _events.RaiseError(FlashOperationState.Transmit, ex);

                return false;
            }
                #endregion
        }

        private Boolean TryTransmitEndOfTransmission(IPortHandler handler)
        {
            var operation = new TransmitEndOfTransmissionOperation();

            return _events.Execute(FlashOperationState.EndOfTransmission, () =>
                handler.TryExecute(operation)
            );
        }

        private Boolean TryTransmitLastPacket(IPortHandler handler)
        {
            var packets = _packets;

            // The final packet is held back from the data loop and sent only after end of
            // transmission.
            var operation = new TransmitPacketOperation(packets[packets.Count - 1], PacketOperationResult.Ack);

            return _events.Execute(FlashOperationState.LastPacket, () =>
                handler.TryExecute(operation)
            );
        }

        private Boolean TryClose(IPortHandler handler)
        {
            // The || true makes this step succeed even if closing fails, so the chain always moves
            // on to the wait.
            return _events.Execute(FlashOperationState.ClosePort, () => 
                handler.TryClose() || true
            );
        }

        private Boolean TryWaitForPortToClose(IPortHandler handler)
        {
            var operation = new WaitForUpdateCompletionOperation();

            return _events.Execute(FlashOperationState.Disconnect, () =>
                handler.TryExecute(operation)
            );
        }




        public override Boolean TryExecute(IPortHandler handler)
        {
            try
            {
                _events.RaiseStarted();

                // A failed open returns before any step notification, though the finally block
                // still closes and raises Finished.
                if (handler.TryOpen() == false)
                {
                    return false;
                }

                // && short-circuits, so the first false step ends the run and later steps are
                // never attempted; exceptions inside a step's delegate are reported as errors and
                // become false.
                return (TryOpen(handler) == true)
                    && (TryCreatePackets(handler) == true)
                    && (TryEnterBootMode(handler) == true)
                    && (TryTransmitHeader(handler) == true)
                    && (TryTransmitData(handler) == true)
                    && (TryTransmitEndOfTransmission(handler) == true)
                    && (TryTransmitLastPacket(handler) == true)
                    && (TryClose(handler) == true)
                    && TryWaitForPortToClose(handler);
            }

            finally
            {
                // Runs on success, failure, early return or an exception from the first open, so
                // the port is closed and Finished always follows Started.
                handler.TryClose();

                _events.RaiseFinished();
            }
        }
    }
}
