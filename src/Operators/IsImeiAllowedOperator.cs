/*
 * Passes an IMEI when the container's device list is empty or contains that exact IMEI.
 */
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater.Operators
{
    public static class IsImeiAllowedOperator
    {
        public static bool IsImeiAllowed(this FrameContainer container, string imei)
        {
            return container.Devices.Count == 0 || container.Devices.Contains(imei);
        }
    }
}
