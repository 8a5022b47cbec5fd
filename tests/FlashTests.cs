/*
 * Runs FlashOperation against ScriptedPort, whose replies come from BootingDevice: text commands
 * go to Answer, and every binary block goes to AnswerBlock, which records the header and the data.
 * The Flash helper wires the events and returns the result, the port, the device, all
 * notifications and whether Finished fired, so each test can check how far the upload got.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalterex.Firmware;
using Jalterex.FirmwareUpdater.Operations;
using Jalterex.FirmwareUpdater.Operations.Flash;
using Jalterex.FirmwareUpdater.Packets;
using Xunit;

namespace Jalterex.FirmwareUpdater.Tests
{
    public class FlashTests
    {
        /// <summary>
        /// A device in boot mode; the step named by <c>broken</c> gets a wrong answer.
        /// </summary>
        private sealed class BootingDevice
        {
            /// <summary>
            /// Names the step that gets a wrong answer: boot, header, data or eot; null answers
            /// every step correctly.
            /// </summary>
            private readonly string _broken;
            /// <summary>
            /// Set once EOT has been sent, so the block that follows is answered as the closing
            /// block.
            /// </summary>
            private bool _eot;

            public BootingDevice(string broken = null)
            {
                _broken = broken;
            }

            public string Header { get; private set; }

            public List<byte> Data { get; } = new List<byte>();

            /// <summary>
            /// The assignment inside the condition runs only when the text is EOT, because
            /// &amp;&amp; skips it otherwise. The eot case puts C before the ACK, and any other
            /// text gets an empty answer.
            /// </summary>
            public string Answer(string text) =>
                text == ".run_uart_boot_mode\r\n" && _broken != "boot" ? "CCCC" :
                text == "\x04" && (_eot = true) ? (_broken == "eot" ? "C\u0006C" : "\u0006C") : "";

            public string AnswerBlock(byte[] block)
            {
                // Drops the three leading bytes (type, block number and its complement) and the
                // two CRC bytes, leaving just the data.
                var payload = block.Skip(3).Take(block.Length - 5).ToArray();
                if (Header == null)
                {
                    // The first block carries the file name and size padded with NULs, so the
                    // trailing zeros are trimmed.
                    Header = Encoding.ASCII.GetString(payload).TrimEnd('\0');
                    return _broken == "header" ? "\x15" : "\u0006C";
                }
                if (_eot)
                    return "\u0006";
                Data.AddRange(payload);
                // block[1] is the block number, so the data case refuses the second data block.
                return _broken == "data" && block[1] == 2 ? "\x15" : "\u0006";
            }
        }

        /// <summary>
        /// 2500 bytes of x*7 wrapped to a byte, so a misplaced byte shows in the comparison.
        /// </summary>
        private static readonly byte[] Image = Enumerable.Range(0, 2500).Select(x => (byte)(x * 7)).ToArray();

        private static (bool, ScriptedPort, BootingDevice, List<FlashOperationEventArgs>, bool) Flash(string broken = null)
        {
            var container = ContainerLoader.FromFile(Files.Write("FMB920.e.bin", Files.Frame(6, Image)));
            var device = new BootingDevice(broken);
            var port = new ScriptedPort(DeviceType.FMB, device.Answer, device.AnswerBlock);
            var events = new FlashOperationEvents();
            var notifications = new List<FlashOperationEventArgs>();
            var finished = false;
            events.Notification += (s, e) => notifications.Add(e);
            events.Finished += (s, e) => finished = true;

            var result = port.TryExecute(new FlashOperation("/fw/FMB920.e.bin", container, events));

            return (result, port, device, notifications, finished);
        }

        [Fact]
        public void Update_sends_the_image_in_blocks_and_reports_each_step()
        {
            var (result, port, device, notifications, finished) = Flash();

            Assert.True(result);
            Assert.True(finished);
            // The header names the output file with .bin swapped for .CFW, then a NUL, then the
            // image size in decimal.
            Assert.Equal("FMB920.e.CFW\x00" + "2500", device.Header);
            Assert.Equal(Image, device.Data.Take(Image.Length));
            Assert.All(device.Data.Skip(Image.Length), x => Assert.Equal(0x1A, x));
            // Five blocks: the header, three data blocks (the last padded with 0x1A) and the
            // closing block after EOT.
            Assert.Equal(5, port.Blocks.Count);
            Assert.Equal(new[] { 0, 1, 2 }, notifications.OfType<FlashOperationProgressEventArgs>().Select(x => x.Index));
            Assert.Equal(FlashOperationState.Disconnect, Assert.IsType<FlashOperationCompletedEventArgs>(notifications.Last()).State);
        }

        /// <summary>
        /// Blocks sent before the stop: none when boot mode fails, the header alone, the header
        /// plus data blocks 1 and 2 when block 2 is refused, and the header plus all three data
        /// blocks when EOT gets a wrong reply.
        /// </summary>
        [Theory]
        [InlineData("boot", FlashOperationState.EnterBootMode, 0)]
        [InlineData("header", FlashOperationState.Header, 1)]
        [InlineData("data", FlashOperationState.Transmit, 3)]
        [InlineData("eot", FlashOperationState.EndOfTransmission, 4)]
        public void Update_stops_at_the_step_the_device_does_not_acknowledge(string broken, FlashOperationState state, int blocks)
        {
            var (result, port, _, notifications, finished) = Flash(broken);

            Assert.False(result);
            Assert.True(finished);
            Assert.Equal(blocks, port.Blocks.Count);
            Assert.Equal(state, Assert.IsType<FlashOperationFailedEventArgs>(notifications.Last()).State);
        }

        [Fact]
        public void A_packet_goes_out_whole_through_short_writes_and_fails_when_the_port_takes_nothing()
        {
            // 3 header bytes, 128 data bytes and 2 CRC bytes make 133, which at most 50 per write
            // go out as 50, 50 and 33.
            var packet = PacketBuffer.Create(1, new byte[128]);
            var received = new List<byte>();
            var port = new ScriptedPort(DeviceType.FMB, x => "", block =>
            {
                received.AddRange(block);
                // The ACK comes only after the last piece, so the operation must keep writing
                // through short writes until the whole packet is out.
                return received.Count == packet.Buffer.Length ? "\u0006" : "";
            }) { MostPerWrite = 50 };

            Assert.True(port.TryExecute(new TransmitPacketOperation(packet, PacketOperationResult.Ack)));
            Assert.Equal(packet.Buffer, received);

            port.MostPerWrite = 0;
            // With every write taking 0 bytes, the operation must give up and return false. It
            // runs on a task so that a hang fails the test after 40 seconds instead of stalling
            // it.
            var sending = Task.Run(() => port.TryExecute(new TransmitPacketOperation(packet, PacketOperationResult.Ack)));
            Assert.True(sending.Wait(TimeSpan.FromSeconds(40)));
            Assert.False(sending.Result);
        }
    }
}
