using System.Linq;
using System.Text.RegularExpressions;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.IO.SerialPort
{
    public static class Utilities
    {
        /// <summary>
        /// The serial port names ordered by their number, so COM9 comes before COM10.
        /// </summary>
        public static string[] GetPortNamesSortedByNumber()
        {
            return PortHandlerFactory.Default.PortNames()
                .OrderBy(x => long.TryParse(Regex.Match(x, @"\d*$").Value, out var number) ? number : -1)
                .ToArray();
        }
    }
}
