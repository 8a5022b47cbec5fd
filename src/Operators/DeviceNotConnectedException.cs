/*
 * Exception with a fixed message, which GetDeviceInfoAsync raises when the device's reply is
 * incomplete.
 */
using System;

namespace Jalterex.FirmwareUpdater.Operators
{
    public sealed class DeviceNotConnectedException : Exception
    {
        public DeviceNotConnectedException()
            : base("The device has not been connected.") { }
    }
}
