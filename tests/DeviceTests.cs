/*
 * Unit tests that run the operations against ScriptedPort, which is built from a device type and a
 * function giving the reply to each written command. They check how DeviceInfoOperation reads FM,
 * AT and TSM replies. They check QueryUpdateOperation's command text and answer codes against
 * containers written to a file and loaded back. They also check the order of
 * ValidateVersionAsync's checks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalterex.Firmware;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations;
using Jalterex.FirmwareUpdater.Operators;
using Xunit;

namespace Jalterex.FirmwareUpdater.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Scripts an FM style device: the device-info command gets the given reply, the IMEI
        /// command gets a fixed IMEI, and any other command gets an empty reply.
        /// </summary>
        private static string Fm(string command, string reply) =>
            command == ".tst_device_info\r\n" ? reply :
            command == ".imei\r\n" ? "IMEI:356307042441013\r" : "";

        [Fact]
        public void Refresh_reads_the_imei_and_version_of_the_device()
        {
            var port = new ScriptedPort(DeviceType.FMB, x => Fm(x, "tst:fm_device_inf:03.27.07\r\n"));

            var device = port.TryExecute(new DeviceInfoOperation());

            Assert.Equal(DeviceType.FMB, device.Type);
            Assert.Equal("356307042441013", device.Imei);
            Assert.Equal("03.27.07", device.VersionText);
        }

        /// <summary>
        /// A TM port whose device replies with an at_ text reads as AT, so the type follows the
        /// reply and not the port; in the last row the version text stops at the comma.
        /// </summary>
        [Theory]
        [InlineData(DeviceType.FM, "tst:fm_device_inf:03.18.03\r\n", DeviceType.FM, "03.18.03")]
        [InlineData(DeviceType.TM, "tst:at_device_inf:01.02.03\r\n", DeviceType.AT, "01.02.03")]
        [InlineData(DeviceType.TM, "tst:at_ver:01.02.04,x\r\n", DeviceType.AT, "01.02.04")]
        public void The_version_reply_gives_the_device_type(DeviceType portType, string reply, DeviceType type, string version)
        {
            var device = new ScriptedPort(portType, x => Fm(x, reply)).TryExecute(new DeviceInfoOperation());

            Assert.Equal(type, device.Type);
            Assert.Equal(version, device.VersionText);
        }

        [Fact]
        public void A_tsm_device_is_read_with_its_own_commands()
        {
            // $SMSTA,0 answers with four version numbers and $SMSTA,1 with the IMEI; "01,02,03,04"
            // is expected as version 1.2.3.4.
            var port = new ScriptedPort(DeviceType.TSM, x =>
                x == "$SMSTA,0\r\n" ? "$SMRSP,STA,0,01,02,03,04*" :
                x == "$SMSTA,1\r\n" ? "$SMRSP,STA,1,356307042441013*" : "");

            var device = port.TryExecute(new DeviceInfoOperation());

            Assert.Equal(DeviceType.TSM, device.Type);
            Assert.Equal("356307042441013", device.Imei);
            Assert.Equal(new Version(1, 2, 3, 4), device.Version);
        }

        [Fact]
        public void A_device_that_answers_the_version_but_not_the_imei_is_no_device()
        {
            var port = new ScriptedPort(DeviceType.FM, x => x == ".tst_device_info\r\n" ? "tst:fm_device_inf:03.18.03\r\n" : "");

            // The IMEI command gets an empty reply, and the operation then returns the shared
            // Device.Empty, which Assert.Same checks by reference.
            Assert.Same(Device.Empty, port.TryExecute(new DeviceInfoOperation()));
        }

        /// <summary>
        /// Writes frames of the types ContainerLoader reads, skipping null arguments, and always
        /// adds a one-byte image; by default it gives version 03.28.01 and device id 12, with no
        /// IMEI, firmware or spec id frame.
        /// </summary>
        private static FrameContainer Container(string imei = null, string firmware = null, string version = "03.28.01", string deviceId = "12", string specId = null)
        {
            var frames = new[]
            {
                imei == null ? null : Files.Frame(1, imei),
                firmware == null ? null : Files.Frame(2, firmware),
                version == null ? null : Files.Frame(3, version),
                deviceId == null ? null : Files.Frame(4, deviceId),
                specId == null ? null : Files.Frame(5, specId),
                Files.Frame(6, new byte[] { 1 }),
            };
            return ContainerLoader.FromFile(Files.Write("FMB.e.bin", frames.Where(x => x != null).ToArray()));
        }

        [Theory]
        [InlineData("<UPDQUERY>:0\r\n", QueryUpdateOperation.Result.Ok)]
        [InlineData("<UPDQUERY>:-5\r\n", QueryUpdateOperation.Result.WrongDeviceId)]
        [InlineData("<UPDQUERY>:-6\r\n", QueryUpdateOperation.Result.WrongVersion)]
        [InlineData("<UPDQUERY>:-8\r\n", QueryUpdateOperation.Result.WrongSpecId)]
        [InlineData("<UPDQUERY>:-1\r\n", QueryUpdateOperation.Result.Error)]
        [InlineData("", QueryUpdateOperation.Result.Timeout)]
        public void The_update_query_maps_the_device_answer(string reply, QueryUpdateOperation.Result result)
        {
            var port = new ScriptedPort(DeviceType.FMB, x => reply);

            Assert.Equal(result, port.TryExecute(new QueryUpdateOperation(Container(specId: "3"))));
            // The one command sent carries the container's device id, version and spec id: 12,
            // 03.28.01 and 3 here.
            Assert.Equal(":cfg_updquery:12,03.28.01,3\r\n", port.Written.Single());
        }

        [Fact]
        public void The_update_query_without_numbers_sends_the_defaults()
        {
            var port = new ScriptedPort(DeviceType.FMB, x => "<UPDQUERY>:0\r\n");

            port.TryExecute(new QueryUpdateOperation(Container(version: null, deviceId: null)));

            // With no version and no device id, the command carries -1 and 00.00.00, and with no
            // spec id that field is left off.
            Assert.Equal(":cfg_updquery:-1,00.00.00\r\n", port.Written.Single());
        }

        private static ValidateVersionError? Validate(FrameContainer container, DeviceType type, string imei, string version)
        {
            var task = PortHandlerFactory.Default.ValidateVersionAsync("unused", Device.Create(type, imei, version), container);
            try
            {
                task.Wait();
                return null;
            }
            catch (AggregateException e)
            {
                // A refused validation faults the task with a ValidateVersionException whose Error
                // is returned; a task that completes gives null.
                return ((ValidateVersionException)e.InnerException).Error;
            }
        }

        [Fact]
        public void Validation_checks_imei_version_and_compatibility_in_that_order()
        {
            // The IMEI is checked before the version: the first call fails on the IMEI although
            // its version is not listed either, and the last call passes as an FM device.
            var container = Container(imei: "356307042441013", firmware: "03.27.07");

            Assert.Equal(ValidateVersionError.NotAllowedImei, Validate(container, DeviceType.FMB, "356307042441055", "01.00.00"));
            Assert.Equal(ValidateVersionError.NotAllowedVersion, Validate(container, DeviceType.FMB, "356307042441013", "03.27.08"));
            Assert.Null(Validate(container, DeviceType.FM, "356307042441013", "03.27.07"));
        }

        [Fact]
        public void An_fmb_device_must_be_compatible_with_the_file()
        {
            // For an FMB device these three are refused: a file of major version 2 against device
            // 01.01.00, a file with no device id, and spec id 3 against device 02.99.00. A file of
            // 01.09.00 against 01.01.00 passes.
            Assert.Equal(ValidateVersionError.NotCompatible, Validate(Container(version: "02.00.00"), DeviceType.FMB, "1", "01.01.00"));
            Assert.Equal(ValidateVersionError.NotCompatible, Validate(Container(deviceId: null), DeviceType.FMB, "1", "01.02.00"));
            Assert.Equal(ValidateVersionError.NotCompatible, Validate(Container(specId: "3"), DeviceType.FMB, "1", "02.99.00"));
            Assert.Null(Validate(Container(version: "01.09.00"), DeviceType.FMB, "1", "01.01.00"));
        }
    }
}
