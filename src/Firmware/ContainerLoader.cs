/*
 * Parses a firmware container's bytes into a FrameContainer, walking frames from the start until
 * the data ends exactly. Frame types 1 and 2 add to the IMEI and firmware lists. Types 3 to 5 set
 * the version and the two numbers, and a later frame replaces an earlier one. Type 6 is the image,
 * which must appear exactly once. A truncated frame, an unknown type, text that does not parse or
 * a missing image throws, so a returned container always has an image. The image is a segment over
 * the input array, not a copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Jalterex.Firmware
{
    /// <summary>
    /// Reads a firmware file: frames of a type byte, a 4-byte little-endian payload length and the
    /// payload.
    /// </summary>
    public static class ContainerLoader
    {
        public static FrameContainer FromFile(String path)
        {
            return FromBytes(File.ReadAllBytes(path));
        }

        public static FrameContainer FromBytes(Byte[] data)
        {
            var devices = new List<String>();
            var firmwares = new List<String>();
            Version version = null;
            Int32? deviceId = null;
            Int32? specId = null;
            ArraySegment<Byte>? image = null;

            var position = 0;
            while (position < data.Length)
            {
                if (data.Length - position < 5)
                    throw new InvalidDataException("Truncated frame header.");

                var type = data[position];
                var length = BitConverter.ToInt32(data, position + 1);
                position += 5;

                // Comparing with the bytes left, rather than adding length to position, cannot
                // overflow. For example, 8 bytes of data with 4 in the length field leave 3 bytes
                // after the header, so it throws.
                if (length < 0 || length > data.Length - position)
                    throw new InvalidDataException("Truncated frame.");

                var payload = new ArraySegment<Byte>(data, position, length);
                position += length;

                switch (type)
                {
                    case 1:
                        devices.Add(Text(payload));
                        break;
                    case 2:
                        firmwares.Add(Text(payload));
                        break;
                    case 3:
                        version = Version.Parse(Text(payload));
                        break;
                    case 4:
                        deviceId = Number(payload);
                        break;
                    case 5:
                        specId = Number(payload);
                        break;
                    case 6:
                        if (image != null)
                            throw new InvalidDataException("More than one image frame.");
                        image = payload;
                        break;
                    default:
                        throw new InvalidDataException(String.Format("Unknown frame type {0}.", type));
                }
            }

            if (image == null)
                throw new InvalidDataException("The file has no image.");

            return new FrameContainer(devices, firmwares, version, deviceId, specId, image.Value);
        }

        private static String Text(ArraySegment<Byte> payload)
        {
            return Encoding.ASCII.GetString(payload.Array, payload.Offset, payload.Count);
        }

        private static Int32 Number(ArraySegment<Byte> payload)
        {
            // NumberStyles.None accepts digits only, so "12" gives 12 while " 12" or "-1" throws.
            return Int32.Parse(Text(payload), NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
