/*
 * Lets the user pick a serial port and reports device information to its host through events. The
 * port list comes from PortHandlerFactory.Default and is rebuilt on construction, on each
 * drop-down and on each key press in the box. Picking a port raises DeviceConnected with an empty
 * device, while the button only raises ConnectClicked and leaves probing to the host, which calls
 * Check. Check raises BusyChanged, disables its own controls, queries the device and reports the
 * result or null, then re-enables everything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

using Jalterex.Firmware;
using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operators;
using Jalterex.FirmwareUpdater.Tasks;

using static System.Math;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Provides possibility to choose port and try to connect to the device.
    /// </summary>
    public sealed class PortConnectUserControl : UserControl
    {
        // ReSharper disable once UnusedField.Compiler, Do not delete, it is needed by Visual Studio
        private IContainer components;

        private Label label4;
        private Button connectButton;
        private ComboBox portComboBox;

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<BusyEventArgs> BusyChanged;
        public event EventHandler ConnectClicked;

        public PortConnectUserControl()
        {
            InitializeComponent();
            RescanComPorts();
            portComboBox.DropDown += OnPortComboBoxDropDown;
            portComboBox.SelectionChangeCommitted += OnPortComboBoxSelectionChangeCommitted;
            portComboBox.KeyDown += OnPortComboBoxKeyDown;
            // Overrides the "Connect" caption set by InitializeComponent, so it must run after it.
            connectButton.Text = "Refresh";
        }

        private void OnPortComboBoxDropDown(object sender, EventArgs e)
        {
            RescanComPorts();
        }

        private void OnPortComboBoxSelectionChangeCommitted(object sender, EventArgs e)
        {
            // A value of -1 means nothing is selected, for example when the list is empty.
            if (portComboBox.SelectedIndex != -1)
            {
                string port = portComboBox.Items[portComboBox.SelectedIndex].ToString();
                NotifyDeviceConnected(port, Device.Empty);
            }
        }

        private void OnPortComboBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Keeps the user's selection across the rescan, which would otherwise select the first
            // port.
            object state = portComboBox.SelectedItem;
            RescanComPorts();
            portComboBox.SelectedItem = state;
        }

        private void RescanComPorts()
        {
            portComboBox.Items.Clear();
            ISet<string> portNames = PortHandlerFactory.Default.PortNames();

            foreach (string portName in portNames)
            {
                portComboBox.Items.Add(portName);
            }

            // MaxDropDownItems rejects values below 1, so zero ports still gives 1, while three
            // ports give 3.
            portComboBox.MaxDropDownItems = Max(portNames.Count, 1);

            if (portComboBox.Items.Count > 0)
            {
                portComboBox.SelectedIndex = 0;
            }
        }

        /// <returns>
        /// The device type as it is reported
        /// by the device on the currently selected port.
        /// </returns>
        public Task<Device> Check(Device device)
        {
            // In the DropDownList style the box text is the selected port name, or empty when
            // nothing is selected.
            return Check(portComboBox.Text, device);
        }

        private Task<Device> Check(string port, Device device)
        {
            Busy(true);
            // Sends null info first so the host resets its device fields before the query starts.
            NotifyDeviceConnected(port, null);
            portComboBox.Enabled = false;
            connectButton.Enabled = false;

            // On success the reported device is forwarded and on failure null is sent again; after
            // either, the controls are restored and busy is cleared on the UI thread.
            return PortHandlerFactory.Default.GetDeviceInfoAsync(port, device)
                                     .Success(x => this.InvokeAsync(() => NotifyDeviceConnected(port, x)))
                                     .Error(x => this.InvokeAsync(() => NotifyDeviceConnected(port, null)))
                                     .Finally(() => this.InvokeAsync(() =>
                                                                {
                                                                    portComboBox.Enabled = true;
                                                                    connectButton.Enabled = true;
                                                                    Busy(false);
                                                                }));
        }

        private void Busy(bool isBusy)
        {
            BusyChanged?.Invoke(this, isBusy ? BusyEventArgs.Busy : BusyEventArgs.NotBusy);
        }

        private void OnConnectButtonClick(object sender, EventArgs e)
        {
            ConnectClicked?.Invoke(this, EventArgs.Empty);
        }

        private void NotifyDeviceConnected(string port, Device result)
        {
            DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(port, result));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label4 = new System.Windows.Forms.Label();
            this.portComboBox = new System.Windows.Forms.ComboBox();
            this.connectButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(-3, 8);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(58, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "COM port :";
            // 
            // portComboBox
            // 
            this.portComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.portComboBox.FormattingEnabled = true;
            this.portComboBox.Location = new System.Drawing.Point(61, 4);
            this.portComboBox.Name = "portComboBox";
            this.portComboBox.Size = new System.Drawing.Size(111, 21);
            this.portComboBox.TabIndex = 6;
            // 
            // connectButton
            // 
            this.connectButton.Location = new System.Drawing.Point(178, 3);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(95, 23);
            this.connectButton.TabIndex = 7;
            this.connectButton.Text = "Connect";
            this.connectButton.UseVisualStyleBackColor = true;
            this.connectButton.Click += new System.EventHandler(this.OnConnectButtonClick);
            // 
            // PortConnectUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label4);
            this.Controls.Add(this.portComboBox);
            this.Controls.Add(this.connectButton);
            this.Name = "PortConnectUserControl";
            this.Size = new System.Drawing.Size(276, 28);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
