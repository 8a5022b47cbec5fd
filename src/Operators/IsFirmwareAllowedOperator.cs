/*
 * Two extension checks of a FrameContainer against a device. One is a version allow-list that
 * passes when the list is empty. The other is a compatibility rule that restricts only FMB
 * devices.
 */
using System;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater.Operators
{
    public static class IsFirmwareAllowedOperator
    {
        private static readonly Version V12 = new Version(1, 2);

        private static readonly Version V20 = new Version(2, 0);

        private static readonly Version V30 = new Version(3, 0);

        public static Boolean IsFirmwareAllowed(this FrameContainer container, Device device)
        {
            return
                container.Firmwares.Count == 0 ||
                container.Firmwares.Contains(device.VersionText);
        }

        public static Boolean IsFirmwareCompatible(this FrameContainer container, Device device)
        {
            if (device.Type != DeviceType.FMB)
                return true;

            var deviceVersion = device.Version;

            // Example: an FMB on 1.1 accepts only container versions below 2.0. From 1.2 up, the
            // container needs a non-zero device id, and below 3.0 it also needs a zero or missing
            // spec id.
            if (deviceVersion < V12)
                return container.Version < V20;

            if (container.DeviceId.GetValueOrDefault() == 0)
                return false;

            if (deviceVersion < V30)
                return container.SpecId.GetValueOrDefault() == 0;

            return true;
        }
    }
}
