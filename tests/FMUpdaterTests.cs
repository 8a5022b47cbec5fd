/*
 * Drives the FMUpdater windows and the shared GpsSerialPort against python device processes
 * started by StandIn, each on its own /dev/ttyUSB number so tests don't collide on a port. A test
 * points the singleton port at a StandIn, acts through a form or a direct call, then pumps the
 * message loop with Files.PumpUntil until the port's events or the controls reach the expected
 * state. The constructor and Dispose bracket every test: xUnit builds a fresh instance per test,
 * but the port object and its subscriptions outlive it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FirmwareUpdated.Protocol;
using OldFirmware = Jalterex.DecryptFirmware.Firmware;
using Jalterex.IO.SerialPort;
using Xunit;

namespace Jalterex.FirmwareUpdater.Tests
{
    /// <summary>
    /// FMUpdater.exe against the device stand-in. GpsSerialPort is one shared instance, and the
    /// program's folder is shared with FormTests, so these run one at a time.
    /// </summary>
    [Collection("FMUpdater")]
    public class FMUpdaterTests : IDisposable
    {
        /// <summary>
        /// The one process-wide instance; whatever a test leaves on it, such as an open port or
        /// handlers, carries into the next test unless Dispose clears it.
        /// </summary>
        private readonly GpsSerialPort _port = GpsSerialPort.Instance;

        public FMUpdaterTests()
        {
            // Runs before every test, so each begins with the port set up from the same firmware
            // file name, whatever an earlier test left.
            _port.UpdatePortByFileName("/fw/FMB920_03.28.01.e.bin");
        }

        public void Dispose()
        {
            // Closes first, then drops handlers. The lambdas the tests add capture locals of a
            // finished test, and disposed forms stay subscribed, so without ForgetHandlers they
            // would keep running on later tests' events.
            _port.Close();
            Files.ForgetHandlers(_port);
        }

        [Fact]
        public void Connect_shows_the_device_and_keeps_reading_it_until_Disconnect()
        {
            // MainForm reads the firmware file beside the executable while it is built, so the
            // file is written before the form and deleted right after. An image-only frame (type
            // 6) sets no IMEI or version limits.
            var path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FMB920_connect.e.bin");
            File.WriteAllBytes(path, Files.Frame(6, "image"));
            using (var device = new StandIn(91, "fmb", "03.27.07"))
            using (var form = new FMUpdater.MainForm())
            {
                File.Delete(path);
                form.Show();
                var readings = 0;
                // Counts every IMEI answer; needing at least three shows the port keeps polling
                // after the connect rather than reading once.
                _port.ImeiReceived += (s, e) => readings++;
                _port.PortName = device.PortName;
                var connect = Files.Find<Button>(form, "connectButton");

                connect.PerformClick();

                // The click opens the StandIn's port and fills the boxes from its default IMEI and
                // its version argument before returning.
                Assert.Equal("Disconnect", connect.Text);
                Assert.Equal("356307042441013", Files.Find<TextBox>(form, "ImeiTextBox").Text);
                Assert.Equal("03.27.07", Files.Find<TextBox>(form, "FWTextBox").Text);
                Assert.True(Files.PumpUntil(() => readings >= 3));

                // A second click on the same button, now labelled Disconnect, closes the port and
                // clears both boxes.
                connect.PerformClick();

                Assert.False(_port.IsOpen);
                Assert.Equal("", Files.Find<TextBox>(form, "ImeiTextBox").Text);
                Assert.Equal("", Files.Find<TextBox>(form, "FWTextBox").Text);
            }
        }

        [Fact]
        public void Update_sends_the_data_under_its_name_and_the_reading_goes_on_after()
        {
            // 3000 bytes counting 0..255 and wrapping (x = 256 becomes 0), so a shifted or dropped
            // block changes the comparison.
            var data = Enumerable.Range(0, 3000).Select(x => (byte)x).ToArray();
            using (var device = new StandIn(92, "fmb", "03.27.07"))
            {
                _port.PortName = device.PortName;
                // Opens the port and gets a first answer, so the transmission form finds the
                // periodic reading already running.
                Assert.True(_port.GetPeriodicInfo());
                var readings = 0;
                _port.ImeiReceived += (s, e) => readings++;

                // The form starts sending as soon as it is created; Close becomes enabled only
                // when the transfer has ended.
                using (var form = new FMUpdater.FileTransmissionForm(data, "FMB920_03.28.01.e.CFW"))
                {
                    var close = Files.Find<Button>(form, "closeButton");
                    Assert.True(Files.PumpUntil(() => close.Enabled));
                    Assert.Equal("The update succeeded.", Files.Find<Label>(form, "resultLabel").Text);
                }

                // The StandIn saves what it receives in its folder, under the name the form was
                // given.
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(device.Folder, "FMB920_03.28.01.e.CFW")));
                // Reading must resume after the update: the port has to report an IMEI and be idle
                // again.
                Assert.True(Files.PumpUntil(() => readings > 0 && !_port.IsBusy));
            }
        }

        [Fact]
        public void Update_is_refused_for_a_version_that_only_begins_an_allowed_one()
        {
            var path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FMB920_prefix.e.bin");
            // The file allows only 03.27.07 while the device reports 03.27, a leading part of it,
            // so only a whole-version comparison refuses it.
            File.WriteAllBytes(path, Files.Frame(2, "03.27.07").Concat(Files.Frame(6, "image")).ToArray());
            using (var device = new StandIn(95, "fmb", "03.27"))
            using (var form = new FMUpdater.MainForm())
            {
                File.Delete(path);
                form.Show();
                _port.PortName = device.PortName;
                Files.Find<Button>(form, "connectButton").PerformClick();
                var shown = new List<Form>();

                // The timer closes each other form while the click runs, so a window the refusal
                // opens can't block the test; disposing it stops the timer.
                using (Files.CloseOtherWindows(form, shown))
                {
                    Files.Find<Button>(form, "UpdateButton").PerformClick();
                    Assert.True(Files.PumpUntil(() => shown.Count > 0));
                }

                // A window did open, but none is the transmission form, so no upload started.
                Assert.DoesNotContain(shown, x => x is FMUpdater.FileTransmissionForm);
            }
        }

        [Fact]
        public void Opening_the_port_list_without_a_choice_keeps_the_chosen_port()
        {
            // Two ports exist so the list holds a real choice; only the second is selected.
            using (new StandIn(96, "fm", "03.18.03"))
            using (var device = new StandIn(97, "fm", "03.18.03"))
            using (var control = new FMUpdater.PortConnectUserControl())
            {
                var chosen = new List<string>();
                control.ComPortSelected += (s, e) => chosen.Add(e.PortName);
                var list = Files.Find<ComboBox>(control, "portComboBox");
                // A test can't click the list, so the selection and drop-down events are raised
                // through ComboBox's protected On methods, found by reflection; Single needs
                // exactly one overload of each name.
                var raise = typeof(ComboBox).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic);

                list.SelectedItem = device.PortName;
                raise.Single(x => x.Name == "OnSelectionChangeCommitted").Invoke(list, new object[] { EventArgs.Empty });
                // Opening the list again without picking must neither raise ComPortSelected a
                // second time nor reset the shown text.
                raise.Single(x => x.Name == "OnDropDown").Invoke(list, new object[] { EventArgs.Empty });

                Assert.Equal(new[] { device.PortName }, chosen);
                Assert.Equal(device.PortName, list.Text);
            }
        }

        [Fact]
        public void A_port_that_does_not_open_or_a_device_that_does_not_answer_is_not_found()
        {
            var found = new List<bool>();
            _port.DeviceFound += (s, e) => found.Add(e.Found);

            // No process serves this name, so opening fails and the port stays closed.
            _port.PortName = "/dev/ttyUSB_missing";
            Assert.False(_port.GetPeriodicInfo());
            Assert.False(_port.IsOpen);

            // This StandIn opens but gives no answer the port accepts, so the port stays open and
            // busy.
            using (var device = new StandIn(93, "tsm", "01.02.03.04"))
            {
                _port.PortName = device.PortName;
                Assert.False(_port.GetPeriodicInfo());
                Assert.True(_port.IsOpen);
                Assert.True(_port.IsBusy);
            }

            // DeviceFound comes once per failed attempt, each time with Found false.
            Assert.Equal(new[] { false, false }, found);
        }

        [Fact]
        public void A_device_that_stops_answering_raises_Timeout_and_one_that_is_gone_an_error()
        {
            var timeouts = 0;
            var closedFromError = false;
            _port.Timeout += (s, e) => timeouts++;
            // Closing from inside the Error handler records whether Close succeeded, so the last
            // checks show the handler ran.
            _port.Error += (s, e) => closedFromError = _port.Close();

            using (var device = new StandIn(94, "fmb", "03.27.07"))
            {
                _port.PortName = device.PortName;
                Assert.True(_port.GetPeriodicInfo());
                Assert.False(_port.IsBusy);

                // kill -STOP freezes the process; the port must raise Timeout exactly once and
                // turn busy while it waits.
                device.Signal("STOP");
                Assert.True(Files.PumpUntil(() => timeouts == 1, 10));
                Assert.True(_port.IsBusy);
                // After kill -CONT the device answers again and the port leaves the busy state.
                device.Signal("CONT");
                Assert.True(Files.PumpUntil(() => !_port.IsBusy, 10));
            }

            // Leaving the using terminates the process; the port must report an Error rather than
            // a second Timeout, and the handler closes it.
            Assert.True(Files.PumpUntil(() => closedFromError, 10));
            Assert.False(_port.IsOpen);
            Assert.Equal(1, timeouts);
        }

        [Fact]
        public void Ports_are_ordered_by_their_number()
        {
            using (new StandIn(9, "fm", "03.18.03"))
            using (new StandIn(10, "fm", "03.18.03"))
            {
                var names = Utilities.GetPortNamesSortedByNumber().ToList();

                // A text sort would put ttyUSB10 before ttyUSB9 because '1' sorts before '9'; the
                // numeric sort keeps 9 first.
                Assert.True(names.IndexOf("/dev/ttyUSB9") < names.IndexOf("/dev/ttyUSB10"));
            }
        }

        [Fact]
        public void The_firmware_file_is_read_through_the_main_program_loader()
        {
            // Frames of type 1 (IMEI), 2 (allowed version) and 6 (image), in the same layout the
            // new loader reads.
            var path = Files.Write("FMB.e.bin", Files.Frame(1, "356307042441013"), Files.Frame(2, "03.27.07"), Files.Frame(6, new byte[] { 9, 8 }));
            var stream = new MemoryStream();

            // Decode writes the decoded content into the stream; the Get helpers then pull each
            // list out of those raw bytes.
            OldFirmware.Decode(path, stream);

            var raw = stream.ToArray();
            Assert.Equal(new[] { "356307042441013" }, OldFirmware.GetValidImeiList(raw));
            Assert.Equal(new[] { "03.27.07" }, OldFirmware.GetValidFirmwareList(raw));
            Assert.Equal(new byte[] { 9, 8 }, OldFirmware.GetFirmwareData(raw));
            // A file with only an IMEI frame and no image is refused with an exception.
            Assert.ThrowsAny<Exception>(() => OldFirmware.Decode(Files.Write("bad.e.bin", Files.Frame(1, "1")), new MemoryStream()));
        }
    }
}
