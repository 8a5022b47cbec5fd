using System.IO;
using System.Linq;
using Jalterex.Firmware;

namespace Jalterex.DecryptFirmware
{
    /// <summary>
    /// The older version's access to firmware files, read through the main program's
    /// ContainerLoader. The files carry no encryption.
    /// </summary>
    public static class Firmware
    {
        /// <summary>
        /// Copies the file into the stream; a file that does not load throws.
        /// </summary>
        public static void Decode(string file, Stream stream)
        {
            var data = File.ReadAllBytes(file);
            ContainerLoader.FromBytes(data);
            stream.Write(data, 0, data.Length);
        }

        public static string[] GetValidImeiList(byte[] rawData) => ContainerLoader.FromBytes(rawData).Devices.ToArray();

        public static string[] GetValidFirmwareList(byte[] rawData) => ContainerLoader.FromBytes(rawData).Firmwares.ToArray();

        public static byte[] GetFirmwareData(byte[] rawData) => ContainerLoader.FromBytes(rawData).Image.ToArray();
    }
}
