/*
 * Asks a TSM device for its version with "$SMSTA,0" and rebuilds the version from four
 * comma-separated fields of the reply. A match always sets the type to TSM; no match gives
 * NoDevice, an empty version and false.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    static class TryGetTsmVersionCommand
    {
        private static readonly Regex Regex = new Regex(@"\$SMRSP,STA,0,(?<branch>[^,]+),(?<minor>[^,]+),(?<major>[^,]+),(?<revision>[^,]+)\*");

        public static Boolean TryGetVersion(IPortHandler handler, CancellationToken cancellationToken, out DeviceType deviceType, out String version)
        {
            var match = handler.TryExecute("$SMSTA,0\r\n", Regex, cancellationToken);

            if (match == null)
            {
                deviceType = DeviceType.NoDevice;
                version = String.Empty;
                return false;
            }

            deviceType = DeviceType.TSM;
            version = String.Format("{0}.{1}.{2}.{3}",
                match.Groups["branch"].Value,
                match.Groups["minor"].Value,
                match.Groups["major"].Value,
                match.Groups["revision"].Value);

            return true;
        }
    }
}
