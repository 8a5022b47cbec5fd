/*
 * Builds the WinForms windows directly. MainForm and FMUpdater.MainForm read a firmware file
 * written beside the executable, FirmwareSelectionForm maps shown names back to full paths, and
 * FileTransmissionForm follows FlashOperationEvents. Each file written beside the program is
 * removed in finally, so another test's form can't pick it up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations.Flash;
using Xunit;

namespace Jalterex.FirmwareUpdater.Tests
{
    /// <summary>
    /// Shares the FMUpdater collection because both classes write into the program's folder and
    /// touch the GpsSerialPort singleton, so xUnit must not run them at the same time.
    /// </summary>
    [Collection("FMUpdater")]
    public class FormTests
    {
        [Fact]
        public void Start_shows_the_file_beside_the_program_its_lists_and_the_ports()
        {
            var path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FMB_start.e.bin");
            File.WriteAllBytes(path, Files.Frame(2, "03.27.07").Concat(Files.Frame(6, "image")).ToArray());
            try
            {
                using (var form = new MainForm())
                {
                    Assert.Equal("FMB_start.e.bin", Files.Find<TextBox>(form, "filenameTextBox").Text);
                    // With no type 1 frame the IMEI list shows one line allowing every device; the
                    // version list shows the single type 2 entry.
                    Assert.Equal(new[] { "All devices are updatable" }, Files.Find<ListBox>(form, "ImeiListBox").Items.Cast<string>());
                    Assert.Equal(new[] { "03.27.07" }, Files.Find<ListBox>(form, "FWVListBox").Items.Cast<string>());
                    // The port list is filled from the same factory the test asks, so both give
                    // the same names in the same order.
                    Assert.Equal(PortHandlerFactory.Default.PortNames(), Files.Find<ComboBox>(form, "portComboBox").Items.Cast<string>());
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Update_that_cannot_read_the_device_says_why()
        {
            var path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FMB_update.e.bin");
            File.WriteAllBytes(path, Files.Frame(6, "image"));
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    var update = Files.Find<Button>(form, "UpdateButton");
                    var shown = new List<Form>();
                    using (Files.CloseOtherWindows(form, shown))
                    {
                        // No port is connected, so the update can't read the device. It must end
                        // with the button enabled again and a window saying why, which the timer
                        // closes.
                        update.PerformClick();

                        Assert.True(Files.PumpUntil(() => update.Enabled));
                        // Once the button is back, only one more second is given for the window.
                        Assert.True(Files.PumpUntil(() => shown.Count > 0, 1));
                    }
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FMUpdater_start_shows_the_file_path_and_its_lists()
        {
            var path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FMB_old.e.bin");
            File.WriteAllBytes(path, Files.Frame(1, "356307042441013").Concat(Files.Frame(6, "image")).ToArray());
            try
            {
                using (var form = new FMUpdater.MainForm())
                {
                    // Unlike the new MainForm, which shows just the file name, FMUpdater.MainForm
                    // shows the full path.
                    Assert.Equal(path, Files.Find<TextBox>(form, "filenameTextBox").Text);
                    Assert.Equal(new[] { "356307042441013" }, Files.Find<ListBox>(form, "ImeiListBox").Items.Cast<string>());
                    // There is no type 2 frame, so every version is allowed.
                    Assert.Equal(new[] { "All versions are updateable" }, Files.Find<ListBox>(form, "FWVListBox").Items.Cast<string>());
                }
            }
            finally
            {
                File.Delete(path);
                // FMUpdater.MainForm subscribes to the GpsSerialPort singleton, and disposing it
                // leaves those handlers in place, so they are cleared here.
                Files.ForgetHandlers(FirmwareUpdated.Protocol.GpsSerialPort.Instance);
            }
        }

        [Fact]
        public void The_selection_gives_the_full_path_of_the_chosen_file()
        {
            var paths = new[] { "/fw/FMB_a.e.bin", "/fw/FMB_b.e.bin" };
            using (var form = new FirmwareSelectionForm(paths))
            {
                form.Show();
                var list = Files.Find<ListBox>(form, "firmwareListBox");
                // The list shows file names only, while the form keeps the full paths in the same
                // order.
                Assert.Equal(new[] { "FMB_a.e.bin", "FMB_b.e.bin" }, list.Items.Cast<string>());

                list.SelectedIndex = 1;
                Files.Find<Button>(form, "okButton").PerformClick();

                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("/fw/FMB_b.e.bin", form.SelectedFirmwarePath);
            }
        }

        /// <summary>
        /// A Disconnect step that fails still counts as a failed update.
        /// </summary>
        [Theory]
        [InlineData(FlashOperationState.Disconnect, true, "The update succeeded.")]
        [InlineData(FlashOperationState.EnterBootMode, false, "The update failed.")]
        [InlineData(FlashOperationState.Disconnect, false, "The update failed.")]
        public void The_transmission_dialog_becomes_closable_after_events_raised_before_it_is_shown(FlashOperationState state, bool completed, string result)
        {
            var events = new FlashOperationEvents();
            using (var form = new FileTransmissionForm(DeviceType.FMB, events))
            {
                // All events are raised on a worker thread and end before the form is shown or the
                // loop runs, so the form has to handle events that come from another thread before
                // anything is displayed.
                Task.Run(() =>
                {
                    events.RaiseStarted();
                    events.RaiseStart(FlashOperationState.Transmit);
                    events.RaiseProgress(FlashOperationState.Transmit, 1, 4);
                    events.RaiseStart(state);
                    if (completed) events.RaiseCompleted(state); else events.RaiseFailed(state);
                    events.RaiseFinished();
                }).Wait();

                var close = Files.Find<Button>(form, "closeButton");
                // Pumping the message loop gives the form the chance to apply those events to its
                // controls.
                Assert.True(Files.PumpUntil(() => close.Enabled));
                Assert.Equal(result, Files.Find<Label>(form, "resultLabel").Text);
                // RaiseProgress with index 1 of 4 shows as the value 2.
                Assert.Equal(2, Files.Find<ProgressBar>(form, "progressBar").Value);
                // Each step is listed as its state name followed by ": completed" or ": failed".
                Assert.Contains(state + (completed ? ": completed" : ": failed"), Files.Find<ListBox>(form, "stepsListBox").Items.Cast<string>());
            }
        }
    }
}
