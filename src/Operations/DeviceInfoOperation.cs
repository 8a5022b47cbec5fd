/*
 * Reads a device's version and IMEI over the port and packs them into a Device, or returns
 * Device.Empty if either query gets no matching reply. The handler's DeviceType picks either the
 * TSM commands or the generic ones. Both queries share one 5-second cancellation, so a slow
 * version reply leaves less time for the IMEI query.
 */
using System;
using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    public sealed class DeviceInfoOperation : Operation<Device>
    {
        public override Device TryExecute(IPortHandler handler)
        {
            using (var cts = TimeCancellation.FromMilliseconds(5000))
            {
                DeviceType deviceType;
                String version;

                // The version query runs first, and if it fails the IMEI is never asked for.
                if (!DetectVersion(handler, cts, out deviceType, out version))
                    return Device.Empty;

                String imei;

                if (!DetectImei(handler, cts, out imei))
                    return Device.Empty;

                // The device type passed here comes from the version reply, not from
                // handler.DeviceType.
                return Device.Create(deviceType, imei, version);
            }
        }

        private static Boolean DetectImei(IPortHandler handler, TimeCancellation cancellation, out String imei)
        {
            switch (handler.DeviceType)
            {
                case DeviceType.TSM:
                    return TryGetTsmImeiCommand.TryGetImei(handler, cancellation.Token, out imei);
                default:
                    return TryGetImeiCommand.TryGetImei(handler, cancellation.Token, out imei);
            }
        }

        private static Boolean DetectVersion(IPortHandler handler, TimeCancellation cancellation, out DeviceType deviceType, out String version)
        {
            switch (handler.DeviceType)
            {
                case DeviceType.TSM:
                    return TryGetTsmVersionCommand.TryGetVersion(handler, cancellation.Token, out deviceType, out version);
                default:
                    return TryGetVersionCommand.TryGetVersion(handler, cancellation.Token, out deviceType, out version);
            }
        }
    }
}
