/*
 * Adds GetDeviceInfoAsync to PortHandlerFactory. It opens a handler for the port, runs the device
 * info operation, and faults the task with DeviceNotConnectedException unless the reply has a
 * version, an IMEI and a device type other than NoDevice.
 */
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations;
using System;
using Jalterex.FirmwareUpdater.Tasks;

namespace Jalterex.FirmwareUpdater.Operators
{
    public static class GetDeviceInfoAsyncOperator
    {
        public static Task<Device> GetDeviceInfoAsync(this PortHandlerFactory factory, string port, Device device)
        {
            var handler = factory.Create(device.Type, port);

            // A port that cannot be opened fails the task at once, and its handler is disposed.
            if (!handler.TryOpen())
            {
                handler.Dispose();
                return TaskEx.FromException<Device>(new Exception("Unable to get device info"));
            }

            // All three checks must pass, so an empty IMEI alone is enough to fault the task.
            return handler.TryExecuteAsync(new DeviceInfoOperation())
                        .Success(x => !String.IsNullOrEmpty(x.VersionText) && !String.IsNullOrEmpty(x.Imei) && x.Type != DeviceType.NoDevice
                            ? TaskEx.Completed
                            : TaskEx.FromException(new DeviceNotConnectedException()))
                        .Finally(handler.Dispose);
        }
    }
}
