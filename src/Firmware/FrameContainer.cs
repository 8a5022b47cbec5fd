using System;
using System.Collections.Generic;

namespace Jalterex.Firmware
{
    /// <summary>
    /// The contents of a firmware file. An empty Devices or Firmwares list allows every IMEI or
    /// version; Version, DeviceId and SpecId are null when the file does not give them.
    /// </summary>
    public sealed class FrameContainer
    {
        public FrameContainer(IList<String> devices, IList<String> firmwares, Version version, Int32? deviceId, Int32? specId, ArraySegment<Byte> image)
        {
            Devices = devices;
            Firmwares = firmwares;
            Version = version;
            DeviceId = deviceId;
            SpecId = specId;
            Image = image;
        }

        public IList<String> Devices { get; }

        public IList<String> Firmwares { get; }

        public Version Version { get; }

        public Int32? DeviceId { get; }

        public Int32? SpecId { get; }

        public ArraySegment<Byte> Image { get; }
    }
}
