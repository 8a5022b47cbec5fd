using System;
using System.Linq;

namespace Jalterex.FirmwareUpdater
{
    public static class DeviceTypeDetector
    {
        /// <summary>
        /// Longer names are tried first, so "FMB..." is not taken for FM.
        /// </summary>
        private static readonly DeviceType[] Types = Enum.GetValues(typeof(DeviceType))
            .Cast<DeviceType>()
            .Where(x => x != DeviceType.NoDevice)
            .OrderByDescending(x => x.ToString().Length)
            .ToArray();

        /// <summary>
        /// Gets the device type from the leading letters of the firmware file name, in any case.
        /// </summary>
        public static DeviceType FromFileName(String fileName)
        {
            return Types.FirstOrDefault(x => fileName.StartsWith(x.ToString(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
