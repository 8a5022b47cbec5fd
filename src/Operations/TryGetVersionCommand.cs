/*
 * Sends ".tst_device_info" and reads a "tst:<tag>:<version>" line. The device type comes from the
 * tag that matched, and the version is the text up to the next comma or line break; for example,
 * "tst:fm_device_inf:01.02.03," gives FM and "01.02.03".
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    static class TryGetVersionCommand
    {
        /// <summary>
        /// Both at_device_inf and at_ver fill the same AT group, so either tag gives AT.
        /// </summary>
        private static readonly Regex Regex = new Regex(@"tst:(?:(?<FM>fm_device_inf)|(?<AT>at_device_inf)|(?<AT>at_ver)):(?<Version>[^,\r\n]+)[,\r\n]", RegexOptions.Multiline | RegexOptions.Compiled);

        public static Boolean TryGetVersion(IPortHandler handler, CancellationToken cancellationToken, out DeviceType deviceType, out String version)
        {
            var match = handler.TryExecute(".tst_device_info\r\n", Regex, cancellationToken);

            if (match == null)
            {
                deviceType = DeviceType.NoDevice;
                version = String.Empty;
                return false;
            }

            if (match.Groups["FM"].Success)
            {
                deviceType = DeviceType.FM;
            }
            else if (match.Groups["AT"].Success)
            {
                deviceType = DeviceType.AT;
            }
            else
            {
                deviceType = DeviceType.NoDevice;
            }

            // An FMB handler overrides the reported type, so an FMB port yields FMB whichever tag
            // matched.
            if (handler.DeviceType == DeviceType.FMB)
            {
                deviceType = DeviceType.FMB;
            }

            version = match.Groups["Version"].Value;

            return true;
        }
    }
}
