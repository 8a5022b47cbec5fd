/*
 * Asks a TSM device for its IMEI with "$SMSTA,1" and takes the 15 digits from a
 * "$SMRSP,STA,1,...*" reply. Here the digits are required, so a match always yields 15 digits; no
 * match gives false and an empty string.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    static class TryGetTsmImeiCommand
    {
        private static readonly Regex Regex = new Regex(@"\$SMRSP,STA,1,(?<imei>\d{15})\*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static Boolean TryGetImei(IPortHandler handler, CancellationToken cancellationToken, out String imei)
        {
            var match = handler.TryExecute("$SMSTA,1\r\n", Regex, cancellationToken);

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
