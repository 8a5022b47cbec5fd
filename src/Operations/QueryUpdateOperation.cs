/*
 * Asks the device whether the firmware in a FrameContainer may be installed, and maps its numeric
 * reply to a Result. The query text is built from the container's device id, version and spec id.
 * It is sent once and matched against a "<UPDQUERY>:n" line within 5 seconds, with the port opened
 * before the exchange and closed after it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater.Operations
{
    public sealed class QueryUpdateOperation : Operation<QueryUpdateOperation.Result>
    {
        public enum Result
        {
            Timeout = -1,
            Ok = 0,
            WrongDeviceId = 1,
            WrongVersion = 2,
            WrongSpecId = 3,
            Error = 4
        }

        /// <summary>
        /// The Result group accepts an optional minus sign, so negative codes such as -5 parse.
        /// </summary>
        private static readonly Regex Regex = new Regex(@"\<UPDQUERY\>\:(?<Result>-?\d+)[\r\n]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly FrameContainer _container;

        public QueryUpdateOperation(FrameContainer container)
        {
            _container = container;
        }

        public override Result TryExecute(IPortHandler handler)
        {
            using (var cts = TimeCancellation.FromMilliseconds(5000))
            {
                if (!handler.TryOpen())
                {
                    return Result.Error;
                }

                var query = FormatQuery(_container);

                var match = handler.TryExecute(String.Format("{0}\r\n", query), Regex, cts.Token);

                // The port is closed whether or not a reply matched.
                handler.TryClose();
                
                if (match == null)
                {
                    return Result.Timeout;
                }

                var value = Int32.Parse(match.Groups["Result"].Value, CultureInfo.InvariantCulture);

                // Replies 0, -5, -6 and -8 map to named results; any other number, such as 1 or
                // -7, becomes Error.
                switch (value)
                {
                    case 0: return Result.Ok;

                    case -5: return Result.WrongDeviceId;
                    case -6: return Result.WrongVersion;
                    case -8: return Result.WrongSpecId;
                    
                    default:
                        return Result.Error;
                }
            }
        }

        private static String FormatQuery(FrameContainer container)
        {
            // Missing fields fall back to version 0.0, device id -1 and spec id 0.
            var version = container.Version ?? new Version();

            var deviceId = container.DeviceId ?? -1;
            var specId = container.SpecId ?? 0;

            // Example: device id 12, version 3.1.5 and spec id 4 give
            // ":cfg_updquery:12,03.01.05,4". Components below zero, such as the Build of -1 in new
            // Version(), print as 00.
            var query = new StringBuilder()
                .Append(":cfg_updquery:")
                .AppendFormat("{0},", deviceId)
                .AppendFormat("{0:00}", version.Major > 0 ? version.Major : 0)
                .Append(".")
                .AppendFormat("{0:00}", version.Minor > 0 ? version.Minor : 0)
                .Append(".")
                .AppendFormat("{0:00}", version.Build > 0 ? version.Build : 0);

            // A spec id of 0, whether set or missing, leaves the field off the query entirely.
            if (specId != 0)
            {
                query = query
                    .AppendFormat(",{0}", specId);
            }

            return query.ToString();
        }
    }
}
