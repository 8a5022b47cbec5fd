namespace Jalterex.FirmwareUpdater.IO
{
    using System.Collections.Generic;
    using System.IO.Ports;
    using Helpers;

    /// <summary>
    /// Factory for creating device handlers.
    /// </summary>
    public sealed class PortHandlerFactory
    {
        /// <summary>
        /// Lazily created without locking. The factory holds no state, so any instance behaves the
        /// same.
        /// </summary>
        private static PortHandlerFactory _default;

        /// <summary>
        /// Gets default device handler factory.
        /// </summary>
        public static PortHandlerFactory Default => _default ?? (_default = new PortHandlerFactory());

        /// <summary>
        /// Gets port names sorted in ascending ordering.
        /// </summary>
        /// <returns>Sorted port name set.</returns>
        public ISet<string> PortNames()
        {
            // The set drops names the comparer treats as equal, e.g. "COM3" and "com3" keep only
            // one entry.
            return new SortedSet<string>(SerialPort.GetPortNames(), PortNameComparer.Default);
        }

        /// <summary>
        /// Creates device handler.
        /// </summary>
        /// <param name="deviceType">Device type.</param>
        /// <param name="port">Device port name.</param>
        public IPortHandler Create(DeviceType deviceType, string port)
        {
            return new PortHandler(deviceType, port);
        }
    }
}
