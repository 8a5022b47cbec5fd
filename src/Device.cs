using System;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// A device as it reported itself: type, IMEI and firmware version text.
    /// </summary>
    public sealed class Device
    {
        public static readonly Device Empty = new Device(DeviceType.NoDevice, String.Empty, String.Empty);

        private Device(DeviceType type, String imei, String versionText)
        {
            Type = type;
            Imei = imei;
            VersionText = versionText;
            // A text that does not parse gives 0.0, which callers read as "no version".
            Version version;
            Version = Version.TryParse(versionText, out version) ? version : new Version();
        }

        public static Device Create(DeviceType type, String imei, String versionText)
        {
            return new Device(type, imei, versionText);
        }

        public Device WithType(DeviceType type)
        {
            return new Device(type, Imei, VersionText);
        }

        public DeviceType Type { get; }

        public String Imei { get; }

        public String VersionText { get; }

        public Version Version { get; }
    }
}
