/*
 * Checks ContainerLoader on files built from Files.Frame records, each one type byte, a four-byte
 * length and the payload. As the first test's asserts pin down, type 1 adds an IMEI, 2 an allowed
 * version, 3 the file's version, 4 the device id, 5 the spec id and 6 the image. It also covers
 * device detection from file names and Device's version parsing.
 */
using System;
using System.IO;
using System.Linq;
using Jalterex.Firmware;
using Xunit;

namespace Jalterex.FirmwareUpdater.Tests
{
    public class FirmwareFileTests
    {
        [Fact]
        public void Loads_every_frame_of_a_firmware_file()
        {
            var path = Files.Write("FMB_test.e.bin",
                Files.Frame(1, "356307042441013"), Files.Frame(1, "356307042441014"),
                Files.Frame(2, "03.27.07"), Files.Frame(3, "03.28.01"),
                Files.Frame(4, "12"), Files.Frame(5, "3"), Files.Frame(6, new byte[] { 1, 2, 3 }));

            // Repeated type 1 frames collect into Devices in file order.
            var container = ContainerLoader.FromFile(path);

            Assert.Equal(new[] { "356307042441013", "356307042441014" }, container.Devices);
            Assert.Equal(new[] { "03.27.07" }, container.Firmwares);
            // "03.28.01" parses as 3.28.1, with the leading zeros dropped.
            Assert.Equal(new Version(3, 28, 1), container.Version);
            Assert.Equal(12, container.DeviceId);
            Assert.Equal(3, container.SpecId);
            Assert.Equal(new byte[] { 1, 2, 3 }, container.Image.ToArray());
        }

        [Fact]
        public void A_file_with_only_an_image_allows_everything_and_leaves_the_numbers_unset()
        {
            // An empty image alone makes a valid file. With no limit frames both lists are empty,
            // and the numbers stay null rather than 0.
            var container = ContainerLoader.FromFile(Files.Write("FM.e.bin", Files.Frame(6, new byte[0])));

            Assert.Empty(container.Devices);
            Assert.Empty(container.Firmwares);
            Assert.Null(container.Version);
            Assert.Null(container.DeviceId);
            Assert.Null(container.SpecId);
        }

        /// <summary>
        /// Each case breaks one rule: an unknown type 7, a payload cut to 3 of its 5 bytes, a
        /// length field cut to 2 bytes, a non-numeric id, an unparsable version, no image frame, or
        /// a second image frame.
        /// </summary>
        public static TheoryData<byte[][]> UnreadableFiles => new TheoryData<byte[][]>
        {
            { new[] { Files.Frame(7, "x"), Files.Frame(6, "x") } },
            { new[] { Files.Frame(6, "image").Take(8).ToArray() } },
            { new[] { new byte[] { 6, 0, 0 } } },
            { new[] { Files.Frame(4, "12a"), Files.Frame(6, "x") } },
            { new[] { Files.Frame(3, "version"), Files.Frame(6, "x") } },
            { new[] { Files.Frame(1, "356307042441013") } },
            { new[] { Files.Frame(6, "x"), Files.Frame(6, "y") } },
        };

        [Theory]
        [MemberData(nameof(UnreadableFiles))]
        public void An_unreadable_file_throws(byte[][] frames)
        {
            var path = Files.Write("FMB.e.bin", frames);

            Assert.ThrowsAny<Exception>(() => ContainerLoader.FromFile(path));
        }

        [Fact]
        public void The_device_type_comes_from_the_leading_letters_of_the_file_name()
        {
            Assert.Equal(DeviceType.FMB, DeviceTypeDetector.FromFileName("FMB920_03.28.01.e.bin"));
            // Detection ignores case and takes the whole run of leading letters, so FMB920 gives
            // FMB but fm11 gives FM.
            Assert.Equal(DeviceType.FM, DeviceTypeDetector.FromFileName("fm11_01.e.bin"));
            Assert.Equal(DeviceType.TSM, DeviceTypeDetector.FromFileName("Tsm.e.bin"));
            Assert.Equal(DeviceType.NoDevice, DeviceTypeDetector.FromFileName("GH_01.e.bin"));
        }

        [Fact]
        public void A_device_version_that_does_not_parse_is_zero()
        {
            Assert.Equal(new Version(3, 27, 7), Device.Create(DeviceType.FMB, "1", "03.27.07").Version);
            // A version with a suffix that stops the parse yields new Version(), that is 0.0,
            // instead of throwing.
            Assert.Equal(new Version(), Device.Create(DeviceType.FMB, "1", "03.27.07 beta").Version);
        }
    }
}
