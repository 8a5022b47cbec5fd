/*
 * Sends ".imei" and takes the IMEI from the "IMEI:" reply. If no reply matches in time, it returns
 * false with an empty string.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    static class TryGetImeiCommand
    {
        /// <summary>
        /// The 15 digits are optional, so a bare "IMEI:\r" still matches and yields an empty IMEI
        /// with a true result.
        /// </summary>
        private static readonly Regex Regex = new Regex(@"IMEI:(?<imei>\d{15})?\r", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static Boolean TryGetImei(IPortHandler handler, CancellationToken cancellationToken, out String imei)
        {
            var match = handler.TryExecute(".imei\r\n", Regex, cancellationToken);

            if (match == null)
            {
                imei = String.Empty;
                return false;
            }

            imei = match.Groups["imei"].Value;
            return true;
        }
    }
}
