/*
 * Adds FlashAsync to PortHandlerFactory. It builds a flash operation for the file and container
 * and runs it on a new handler for the device type and port. A false result becomes a task faulted
 * with FlashOperationFailedException. The handler is disposed in the Finally continuation.
 */
using System;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations.Flash;
using Jalterex.FirmwareUpdater.Tasks;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater.Operators
{
    public static class FlashAsyncOperator
    {
        public static Task FlashAsync(this PortHandlerFactory factory, string port, string filename, Device device, FrameContainer container, FlashOperationEvents events)
        {
            var operation = new FlashOperation(filename, container, events);

            var portHandler = factory.Create(device.Type, port);

            return portHandler.TryExecuteAsync(operation)
                .Success(x =>
                {
                    var completion = new TaskCompletionSource<Byte>();

                    if (x)
                        completion.SetResult(default(Byte));
                    else
                        completion.SetException(new FlashOperationFailedException());

                    return completion.Task;
                })
                .Finally(() => portHandler.Dispose());
        }
    }
}
