using System;

namespace Jalterex.FirmwareUpdater.Packets
{
    /// <summary>
    /// CRC-16 of the block transfer: polynomial 0x1021, start value 0, high bit first.
    /// </summary>
    internal static class CRC16
    {
        public static UInt16 Update(UInt16 crc, Byte value)
        {
            crc ^= (UInt16)(value << 8);

            for (var i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (UInt16)((crc << 1) ^ 0x1021) : (UInt16)(crc << 1);

            return crc;
        }
    }
}
