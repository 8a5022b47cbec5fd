/*
 * Checks the byte layout PacketBuffer builds for one block.
 */
using System.Linq;
using System.Text;
using Jalterex.FirmwareUpdater.Packets;
using Xunit;

namespace Jalterex.FirmwareUpdater.Tests
{
    public class PacketTests
    {
        [Fact]
        public void A_block_carries_its_number_its_complement_and_the_CRC16_of_its_data_high_byte_first()
        {
            // Nine ASCII digits plus 119 zeros make a 128-byte payload, so the CRC sits at offsets
            // 131 and 132.
            var data = Encoding.ASCII.GetBytes("123456789").Concat(new byte[119]).ToArray();

            var buffer = PacketBuffer.Create(1, data).Buffer;

            Assert.Equal(new byte[] { 0x01, 0x01, 0xFE }, buffer.Take(3));
            Assert.Equal(new byte[] { 0xD0, 0x53 }, buffer.Skip(131));
        }
    }
}
