using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jalterex.FirmwareUpdater.Packets
{
    /// <summary>
    /// Packet protocol
    /// BYTE 0 - SOH START NEXT 128 bytes
    ///      1 - STX START NEXT 1024 bytes
    ///      2 - EOT END TRANSMITION
    ///      3 - ACK POSITIVE ACKNOWLEDGE
    ///      4 - NAK NEGATIVE ACKNOWLEDGE
    ///      5 - CAN CANCEL TRANSMITION
    ///      6 - C ACKNOWLEDGE WITH REQUEST TO NEXT PACKET
    /// BYTE 1 - PACKET NUMBER
    /// BYTE 2 - BITWISE INVERTED PACKET NUMBER
    /// BYTE 3+ - PACKET DATA START
    /// X-2 BYTE - CRC_1
    /// X-1 BYTE - CRC_2
    /// X END PACKET END
    /// </summary>
    public sealed class PacketBuffer
    {
        private const int DATA_BLOCK_LENGTH_128 = 128;
        private const int DATA_BLOCK_LENGTH_1024 = 1024;
        private readonly Byte[] _buffer;

        private PacketBuffer(Byte[] buffer)
        {
            _buffer = buffer;
        }

        /// <summary>
        /// Creates packet for download
        /// </summary>
        /// <param name="no">Packet number</param>
        /// <param name="input">Buffer holding the data</param>
        /// <returns>Created packet</returns>
        public static PacketBuffer Create(Byte no, Byte[] input)
        {
            return Create(no, new ArraySegment<Byte>(input));
        }

        /// <summary>
        /// Creates packet for download
        /// </summary>
        /// <param name="no">Packet number</param>
        /// <param name="input">Buffer holding the data</param>
        /// <param name="offset">Offset position to start reading from</param>
        /// <param name="count">Count of bytes to read</param>
        /// <returns>Created packet</returns>
        public static PacketBuffer Create(Byte no, Byte[] input, Int32 offset, Int32 count)
        {
            return Create(no, new ArraySegment<Byte>(input, offset, count));
        }

        /// <summary>
        /// Creates packet for download
        /// </summary>
        /// <param name="no">Packet number</param>
        /// <param name="input">Buffer holding the data</param>
        /// <returns>Created packet</returns>
        public static PacketBuffer Create(Byte no, ArraySegment<Byte> input)
        {
            SpecialSymbols start;

            // Only 128- or 1024-byte payloads are framed; any other length throws, so callers must
            // pad blocks to one of these sizes.
            switch (input.Count)
            {
                case DATA_BLOCK_LENGTH_128:
                    start = SpecialSymbols.SOH;
                    break;
                case DATA_BLOCK_LENGTH_1024:
                    start = SpecialSymbols.STX;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Frame is three header bytes, the data and two CRC bytes; a 1024-byte block gives
            // 1029 bytes.
            var buffer = new Byte[input.Count + 5];

            Array.Copy(input.Array, input.Offset, buffer, 3, input.Count);

            UInt16 crc = 0;
            // The CRC covers only the data bytes, not the start byte, packet number or its
            // complement.
            for (Int32 i = 3; i < buffer.Length - 2; i++)
                crc = CRC16.Update(crc, buffer[i]);

            buffer[0] = (Byte)start;
            buffer[1] = no;
            // 0xFF - no equals the bitwise complement of the byte, e.g. packet 1 gives 0xFE.
            buffer[2] = (Byte)(0xFF - no);
            // CRC is written high byte first.
            buffer[buffer.Length - 2] = (Byte)(crc >> 8);
            buffer[buffer.Length - 1] = (Byte)crc;

            return new PacketBuffer(buffer);
        }

        /// <summary>
        /// Creates header packet before transfer
        /// </summary>
        /// <param name="filename">File name to transfer</param>
        /// <param name="size">Size of file</param>
        /// <returns>Created packet</returns>
        public static PacketBuffer CreateHeader(String filename, Int32 size)
        {
            // Name and size are separated by a NUL, e.g. "A.CFW\0 2048" without the space; the
            // rest of the 128-byte block stays zero.
            var info = String.Format("{0}\0{1}", filename, size);

            var buffer = new Byte[DATA_BLOCK_LENGTH_128];

            // Text longer than 128 bytes makes GetBytes throw, so the file name must stay short.
            Encoding.ASCII.GetBytes(info, 0, info.Length, buffer, 0);

            return Create(0, new ArraySegment<Byte>(buffer));
        }

        public Byte[] Buffer
        {
            get { return _buffer; }
        }

        #region Static methods

        /// <summary>
        /// Ceiling division: 2049 bytes in 1024-byte blocks gives 3.
        /// </summary>
        private static Int32 GetBlockCount(Int32 length, Int32 blockSize)
        {
            var blocks = length / blockSize;

            if (length % blockSize != 0)
                ++blocks;

            return blocks;
        }

        /// <summary>
        /// Creates packets from file image
        /// </summary>
        /// <param name="filename">File name sent in the header</param>
        /// <returns>List of packets within the file</returns>
        public static List<PacketBuffer> FromFile(DeviceType deviceType, String filename, ArraySegment<Byte> image)
        {
            filename = Path.GetFileName(filename);
            // The header always carries the .CFW extension whatever the source file name was.
            filename = Path.ChangeExtension(filename, ".CFW");

            var count = image.Count;

            var blocks = GetBlockCount(count, DATA_BLOCK_LENGTH_1024);

            var packets = new List<PacketBuffer> { CreateHeader(filename, count) };

            var total = blocks * DATA_BLOCK_LENGTH_1024;

            var buffer = new Byte[total];
            Array.Copy(image.Array, image.Offset, buffer, 0, count);

            // Padding the last block with 0x1A keeps every data packet exactly 1024 bytes.
            for (var i = count; i < total; i++)
                buffer[i] = (Byte)SpecialSymbols.SUB;

            for (var i = 0; i < blocks; i++)
            {
                // Data packets are numbered from 1 and wrap at 256 because of the byte cast; 0
                // belongs to the header.
                var packetNumber = (Byte)(i + 1);
                var offset = i * DATA_BLOCK_LENGTH_1024;

                packets.Add(Create(packetNumber, new ArraySegment<Byte>(buffer, offset, DATA_BLOCK_LENGTH_1024)));
            }

            // An all-zero 128-byte packet numbered 0 closes the sequence.
            packets.Add(Create(0, new ArraySegment<Byte>(new Byte[DATA_BLOCK_LENGTH_128])));

            return packets;
        }

        #endregion
    }
}
