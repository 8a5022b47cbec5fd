using System;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Info is null while the device on the port is being read or after the read failed.
    /// </summary>
    public sealed class DeviceConnectedEventArgs : EventArgs
    {
        public DeviceConnectedEventArgs(String port, Device info)
        {
            Port = port;
            Info = info;
        }

        public String Port { get; }

        public Device Info { get; }
    }
}
