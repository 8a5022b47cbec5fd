/*
 * Runs the updater window: the constructor picks a firmware container next to the executable and
 * loads it. It lists the IMEIs and firmware versions the container allows and derives the device
 * type from the file name, and it exits the process if no file is chosen or loading fails. The
 * embedded port control feeds this form through two events: DeviceConnected records the port and
 * fills the IMEI and version boxes, and BusyChanged locks the controls during a probe. Update
 * builds an asynchronous chain that rereads the device, validates it against the container, opens
 * the transmission dialog and flashes, posting UI work through InvokeAsync. Failures become error
 * messages, and completion clears the device fields and re-enables the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using NLog;

using Jalterex.Firmware;
using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations.Flash;
using Jalterex.FirmwareUpdater.Operators;
using Jalterex.FirmwareUpdater.Tasks;

#pragma warning disable 1591

namespace Jalterex.FirmwareUpdater
{
    /// <summary>Represents the application window.</summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Set once in the constructor; each update run passes it to both the version check and the
        /// flash.
        /// </summary>
        private readonly FrameContainer _container;
        private readonly DeviceType _deviceType;
        /// <summary>
        /// Last port reported by the port control; null until the first DeviceConnected event, and
        /// replaced on every later one, including the null-info events raised when a probe starts.
        /// </summary>
        private string _port;

        // ReSharper disable once UnusedField.Compiler, Do not remove, it is needed by Visual Studio
        private IContainer components;

        #region UI

        private GroupBox groupBox1;
        private ListBox ImeiListBox;
        private GroupBox groupBox2;
        private ListBox FWVListBox;
        private GroupBox groupBox3;
        // ReSharper disable once InconsistentNaming
        private PortConnectUserControl PortConnectUserControl;
        private Label FWVlabel;
        private Label ImeiLabel;
        private TextBox FWTextBox;
        private TextBox ImeiTextBox;
        private Button UpdateButton;
        private Button CloseButton;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel statusBarLabel;
        private Label filenameLabel;
        private TextBox filenameTextBox;

        /// <summary>
        /// Full path of the chosen firmware file, assigned in the constructor only after the
        /// container has loaded.
        /// </summary>
        private readonly string _filename = "";

        #endregion

        #region Construction

        /// <summary>Initializes a new instance of the <see cref="MainForm"/> class. </summary>
        public MainForm()
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Creating.");

            InitializeComponent();
            Text = Text + string.Format(", Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
            PortConnectUserControl.DeviceConnected += OnDeviceConnected;
            PortConnectUserControl.BusyChanged += OnBusyChanged;

            if (Logger.IsDebugEnabled)
                Logger.Debug("Created.");

            var filename = ChooseFile();

            if (string.IsNullOrEmpty(filename))
            {
                Logger.Warn("Firmware file not found!");
                DisplayErrorOperator.DisplayError(this, "Firmware file not found !!!");
                // Ends the process with exit code 0 inside the constructor, so Application.Run is
                // never reached with this form.
                Environment.Exit(0);
                return;
            }

            // LoadImage logs any loading exception and returns null, so every load failure lands
            // in the check below.
            FrameContainer container = LoadImage(filename);

            if (container == null)
            {
                DisplayErrorOperator.DisplayError(this, "Firmware file not found !!!");
                Environment.Exit(0);
                return;
            }

            _filename = filename;

            // A null or empty device list means no IMEI restriction, shown as a single placeholder
            // line instead of an empty list.
            if (container.Devices == null || container.Devices.Count == 0)
            {
                ImeiListBox.Items.Add("All devices are updatable");
            }
            else
            {
                foreach (string imei in container.Devices)
                {
                    ImeiListBox.Items.Add(imei);
                }
            }

            if (container.Firmwares == null || container.Firmwares.Count == 0)
            {
                FWVListBox.Items.Add("All versions are updatable");
            }
            else
            {
                foreach (string firmware in container.Firmwares)
                {
                    FWVListBox.Items.Add(firmware);
                }
            }

            filenameTextBox.Text = Path.GetFileName(_filename);
            filenameTextBox.SelectionStart = filenameTextBox.TextLength;

            _container = container;
            // Detection sees only the bare file name; Path.GetFileName turns C:\fw\x.e.bin into
            // x.e.bin first.
            _deviceType = DeviceTypeDetector.FromFileName(Path.GetFileName(_filename));
        }

        /// <summary>
        /// Receives both real results and the null info the port control sends while probing or
        /// after a failed probe; null is replaced by an empty device of the file's type, so the
        /// text boxes are always filled from a device object.
        /// </summary>
        private void OnDeviceConnected(object sender, DeviceConnectedEventArgs e)
        {
            _port = e.Port;
            SetDeviceInfo(e.Info ?? Device.Empty.WithType(_deviceType));
        }

        private void OnBusyChanged(object sender, BusyEventArgs e)
        {
            // Locks the port control, Update and Close while a probe runs, so no update or exit
            // starts mid-probe.
            bool enabled = !e.IsBusy;
            PortConnectUserControl.Enabled = enabled;
            UpdateButton.Enabled = enabled;
            CloseButton.Enabled = enabled;
        }

        /// <summary>
        /// Swallows every exception from ContainerLoader after logging it, returning null so the
        /// constructor shows its error and exits.
        /// </summary>
        private static FrameContainer LoadImage(string path)
        {
            try
            {
                return ContainerLoader.FromFile(path);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to load firmware from \"{0}\"", path);
                return null;
            }
        }

        private string ChooseFile()
        {
            // Falls back to the current directory when GetDirectoryName yields null.
            string directory = Path.GetDirectoryName(Application.ExecutablePath) ?? Environment.CurrentDirectory;
            // Only files directly in that directory matching *.e.* are candidates; sorting by
            // current culture, ignoring case, fixes the order the selection form shows.
            string[] paths = Directory.EnumerateFiles(directory, "*.e.*")
                                      .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                                      .ToArray();

            // A single candidate is used without asking; two or more open the selection form, and
            // cancelling it or finding none yields null.
            if (paths.Length == 1)
                return paths[0];

            if (paths.Length > 0)
            {
                using (var form = new FirmwareSelectionForm(paths))
                {
                    return form.ShowDialog(this) == DialogResult.OK
                               ? form.SelectedFirmwarePath
                               : null;
                }
            }

            return null;
        }

        private void OnCloseButtonClick(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        private void OnUpdateButtonClick(object sender, EventArgs e)
        {
            statusBarLabel.Text = "";
            // Copies the fields into locals so the asynchronous steps use the port and file as
            // they were at click time, even if a later DeviceConnected event changes _port.
            string filename = _filename;
            FrameContainer container = _container;
            string port = _port;
            // These stay disabled until OnFlashingCompleted, which the last step of the chain
            // schedules.
            UpdateButton.Enabled = false;
            CloseButton.Enabled = false;
            groupBox3.Enabled = false;

            PortHandlerFactory factory = PortHandlerFactory.Default;

            // Rereads the device instead of trusting the boxes, shows the result, validates it
            // against the container, then flashes; UI work goes through InvokeAsync.
            factory.GetDeviceInfoAsync(port, Device.Empty.WithType(_deviceType))
                   .Success(device => this.InvokeAsync(() => SetDeviceInfo(device)))
                   .Success(device => factory.ValidateVersionAsync(port, device, container))
                   .Success(device =>
                            {
                                var events = new FlashOperationEvents();

                                return this.EvaluateAsync(() => new FileTransmissionForm(device.Type, events))
                                    .Success(form =>
                                             {
                                                 // Flashing starts before the dialog is shown, and
                                                 // the same events object links the dialog to this
                                                 // operation.
                                                 Task task = factory.FlashAsync(port, filename, device, container, events);

                                                 // ContinueWith(_ => task).Unwrap() makes this step
                                                 // finish only after the dialog has closed and the
                                                 // flash task has completed, carrying the flash
                                                 // task's result or fault rather than the dialog's.
                                                 return this.InvokeAsync(() => form.ShowDialog(this))
                                                            .ContinueWith(_ => task)
                                                            .Unwrap();
                                             });
                            })
                   .Error(ex => this.InvokeAsync(() => OnFlashingFailed(ex)))
                   .Success(() => this.InvokeAsync(OnFlashingSuccess))
                   .Finally(() => this.InvokeAsync(OnFlashingCompleted));
        }

        private void SetDeviceInfo(Device device)
        {
            ImeiTextBox.Text = device.Imei;
            // A Version equal to new Version() (0.0) counts as unknown and shows as empty; 1.4.2
            // shows as "1.4.2".
            FWTextBox.Text = device.Version == new Version() ? "" : device.Version.ToString();
        }

        private void OnFlashingSuccess()
        {
        }

        private void OnFlashingCompleted()
        {
            // Clears the displayed device after each run, then restores the controls disabled by
            // OnUpdateButtonClick.
            ImeiTextBox.Text = string.Empty;
            FWTextBox.Text = string.Empty;
            UpdateButton.Enabled = true;
            CloseButton.Enabled = true;
            groupBox3.Enabled = true;
        }

        private void OnFlashingFailed(Exception exception)
        {
            // Exception types other than these two show their own message; error codes not
            // listed show none.
            switch (exception)
            {
                case ValidateVersionException ex:
                    switch (ex.Error)
                    {
                        case ValidateVersionError.Timeout:
                            DisplayErrorOperator.DisplayError(this,
                                                              "Firmware verification has timed out. Reconnect the device and try again.");

                            break;
                        case ValidateVersionError.Error:
                            DisplayErrorOperator.DisplayError(this,
                                                              "Firmware verification has failed. Reconnect the device and try again.");
                            break;
                        case ValidateVersionError.WrongDeviceId:
                            DisplayErrorOperator.DisplayError(this,
                                                              "The device is not compatible with selected firmware.\nIncompatible device id.");

                            break;
                        case ValidateVersionError.WrongVersion:
                            DisplayErrorOperator.DisplayError(this,
                                                              "The device is not compatible with selected firmware.\nIncompatible version.");

                            break;
                        case ValidateVersionError.WrongSpecId:
                            DisplayErrorOperator.DisplayError(this,
                                                              "The device is not compatible with selected firmware.\nIncompatible spec. id.");

                            break;
                        case ValidateVersionError.NotAllowedImei:
                            DisplayErrorOperator.DisplayError(this, "Device imei is not allowed!");
                            break;
                        case ValidateVersionError.NotAllowedVersion:
                            DisplayErrorOperator.DisplayError(this, "Firmware version is not allowed!");
                            break;
                        case ValidateVersionError.NotCompatible:
                            DisplayErrorOperator.DisplayError(this, "Firmware version is not compatible!");
                            break;
                    }

                    break;

                case DeviceNotConnectedException _:
                    DisplayErrorOperator.DisplayError(this,
                                                      "The device is not connected. Reconnect the device and try again.");

                    break;

                default:
                    DisplayErrorOperator.DisplayError(this, exception.Message);
                    break;
            }
        }

        private void PortConnectUserControl_ConnectClicked(object sender, EventArgs e)
        {
            // The port control's button only raises ConnectClicked; the probe runs here with an
            // empty device of the file's detected type, and its result returns through
            // OnDeviceConnected.
            PortConnectUserControl.Check(Device.Empty.WithType(_deviceType));
        }

        #endregion

        /// <summary>
        /// Disposes designer components only on explicit disposal; child controls are disposed by
        /// the base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places all controls at fixed positions and wires the Update, Close and
        /// ConnectClicked handlers; the title set here is extended later by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(MainForm));

            groupBox1 = new GroupBox();
            ImeiListBox = new ListBox();
            groupBox2 = new GroupBox();
            FWVListBox = new ListBox();
            groupBox3 = new GroupBox();
            FWVlabel = new Label();
            ImeiLabel = new Label();
            FWTextBox = new TextBox();
            ImeiTextBox = new TextBox();

            UpdateButton = new Button();
            CloseButton = new Button();
            statusStrip1 = new StatusStrip();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            statusBarLabel = new ToolStripStatusLabel();

            filenameLabel = new Label();
            filenameTextBox = new TextBox();

            PortConnectUserControl = new PortConnectUserControl();

            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            groupBox3.SuspendLayout();
            statusStrip1.SuspendLayout();

            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.ImeiListBox);
            this.groupBox1.Location = new System.Drawing.Point(12, 38);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(225, 280);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Valid IMEI numbers";
            //
            // ImeiListBox
            //
            this.ImeiListBox.Dock = DockStyle.Fill;
            this.ImeiListBox.FormattingEnabled = true;
            this.ImeiListBox.Location = new System.Drawing.Point(3, 16);
            this.ImeiListBox.Name = "ImeiListBox";
            this.ImeiListBox.ScrollAlwaysVisible = true;
            this.ImeiListBox.Size = new System.Drawing.Size(219, 261);
            this.ImeiListBox.TabIndex = 0;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.FWVListBox);
            this.groupBox2.Location = new System.Drawing.Point(247, 38);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(225, 280);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Valid Firmware versions";
            // 
            // FWVListBox
            // 
            this.FWVListBox.Dock = DockStyle.Fill;
            this.FWVListBox.FormattingEnabled = true;
            this.FWVListBox.Location = new System.Drawing.Point(3, 16);
            this.FWVListBox.Name = "FWVListBox";
            this.FWVListBox.ScrollAlwaysVisible = true;
            this.FWVListBox.Size = new System.Drawing.Size(219, 261);
            this.FWVListBox.TabIndex = 0;
            // 
            // groupBox3
            // 
            groupBox3.Controls.Add(this.FWVlabel);
            groupBox3.Controls.Add(this.ImeiLabel);
            groupBox3.Controls.Add(this.FWTextBox);
            groupBox3.Controls.Add(this.ImeiTextBox);
            groupBox3.Controls.Add(this.PortConnectUserControl);
            groupBox3.Location = new System.Drawing.Point(15, 324);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new System.Drawing.Size(320, 106);
            groupBox3.TabIndex = 4;
            groupBox3.TabStop = false;
            groupBox3.Text = "Connect to the device";
            //
            // FWVlabel
            //
            this.FWVlabel.AutoSize = true;
            this.FWVlabel.Location = new System.Drawing.Point(2, 48);
            this.FWVlabel.Name = "FWVlabel";
            this.FWVlabel.Size = new System.Drawing.Size(89, 13);
            this.FWVlabel.TabIndex = 4;
            this.FWVlabel.Text = "Firmware version:";
            //
            // ImeiLabel
            //
            this.ImeiLabel.AutoSize = true;
            this.ImeiLabel.Location = new System.Drawing.Point(59, 21);
            this.ImeiLabel.Name = "ImeiLabel";
            this.ImeiLabel.Size = new System.Drawing.Size(32, 13);
            this.ImeiLabel.TabIndex = 3;
            this.ImeiLabel.Text = "IMEI:";
            //
            // FWTextBox
            //
            this.FWTextBox.BackColor = System.Drawing.SystemColors.Control;
            this.FWTextBox.Location = new System.Drawing.Point(97, 45);
            this.FWTextBox.Name = "FWTextBox";
            this.FWTextBox.Size = new System.Drawing.Size(217, 20);
            this.FWTextBox.TabIndex = 2;
            //
            // ImeiTextBox
            //
            this.ImeiTextBox.BackColor = System.Drawing.SystemColors.Control;
            this.ImeiTextBox.Location = new System.Drawing.Point(97, 18);
            this.ImeiTextBox.Name = "ImeiTextBox";
            this.ImeiTextBox.Size = new System.Drawing.Size(217, 20);
            this.ImeiTextBox.TabIndex = 1;
            // 
            // UpdateButton
            // 
            this.UpdateButton.Location = new System.Drawing.Point(341, 367);
            this.UpdateButton.Name = "UpdateButton";
            this.UpdateButton.Size = new System.Drawing.Size(128, 23);
            this.UpdateButton.TabIndex = 8;
            this.UpdateButton.Text = "Update";
            this.UpdateButton.UseVisualStyleBackColor = true;
            this.UpdateButton.Click += new System.EventHandler(this.OnUpdateButtonClick);
            // 
            // CloseButton
            // 
            this.CloseButton.Location = new System.Drawing.Point(341, 398);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(128, 23);
            this.CloseButton.TabIndex = 9;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.OnCloseButtonClick);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(
            new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.statusBarLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 440);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(484, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 10;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(165, 17);
            this.toolStripStatusLabel1.Text = "Firmware updater application:";
            // 
            // statusBarLabel
            // 
            this.statusBarLabel.Name = "statusBarLabel";
            this.statusBarLabel.Size = new System.Drawing.Size(0, 17);
            
            filenameLabel.AutoSize = true;
            filenameLabel.Location = new System.Drawing.Point(15, 15);
            filenameLabel.Name = "filenameLabel";
            filenameLabel.Size = new System.Drawing.Size(49, 13);
            filenameLabel.TabIndex = 11;
            filenameLabel.Text = "Filename";

            filenameTextBox.Location = new System.Drawing.Point(68, 12);
            filenameTextBox.Name = "filenameTextBox";
            filenameTextBox.ReadOnly = true;
            filenameTextBox.Size = new System.Drawing.Size(372, 20);
            filenameTextBox.TabIndex = 12;

            // 
            // PortConnectUserControl
            //
            this.PortConnectUserControl.Location = new System.Drawing.Point(38, 71);
            this.PortConnectUserControl.Name = "PortConnectUserControl";
            this.PortConnectUserControl.Size = new System.Drawing.Size(276, 28);
            this.PortConnectUserControl.TabIndex = 0;
            this.PortConnectUserControl.ConnectClicked +=
                PortConnectUserControl_ConnectClicked;
            // 
            // Firmware updater
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 462);
            this.Controls.Add(this.filenameTextBox);
            this.Controls.Add(this.filenameLabel);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.UpdateButton);
            this.Controls.Add(groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Firmware updater";

            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region UI

        private static readonly Logger Logger = LogManager.GetLogger(typeof(MainForm).FullName);

        #endregion
    }
}
