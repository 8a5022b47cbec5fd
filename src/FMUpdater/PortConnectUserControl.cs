/*
 * Lets the user pick a COM port and toggle the connection. The combo box is refilled from
 * Utilities.GetPortNamesSortedByNumber at construction, on drop-down and on any key press, and
 * after a rescan the previous choice is put back. Only a selection the user commits raises
 * ComPortSelected, which MainForm uses to set the port name. The Connect button keeps the
 * connection state in its own text and forwards presses to GpsSerialPort.Instance.
 * UpdateGuiOnClose resets the button and combo box when the port is closed elsewhere.
 */
using System;
using System.Linq;
using Jalterex.IO.SerialPort;
using System.Windows.Forms;
using FirmwareUpdated.Protocol;
using FMUpdater.Properties;

namespace FMUpdater
{
    public sealed class PortConnectUserControl : UserControl
    {
	    /// <summary>
	    /// Carries the name of the port the user committed in the combo box.
	    /// </summary>
	    public class ComPortSelectedEventArgs : EventArgs
	    {
		    private readonly string _portName;
		    public ComPortSelectedEventArgs(string portName)
		    {
			    _portName = portName;
		    }

		    public string PortName
		    {
			    get { return _portName; }
		    }
	    }
        public PortConnectUserControl()
        {
            InitializeComponent();
            // The index set by the rescan is programmatic, so it does not raise
            // SelectionChangeCommitted, and no port name is sent out from here.
            RescanComPorts();
            portComboBox.DropDown += portComboBox_DropDown;
            portComboBox.SelectionChangeCommitted += portComboBox_SelectionChangeCommitted;
            portComboBox.KeyDown += portComboBox_KeyDown;
        }

        private void portComboBox_DropDown(object sender, EventArgs e)
        {
            // As on KeyDown, the chosen port is put back after the rescan, so closing the list
            // without a choice keeps the port that the serial port uses.
            var selectedItem = portComboBox.SelectedItem;
            RescanComPorts();
            portComboBox.SelectedItem = selectedItem;
        }

        private void portComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (portComboBox.SelectedIndex != -1)
                OnComPortSelected(new ComPortSelectedEventArgs(portComboBox.Items[portComboBox.SelectedIndex].ToString()));
        }

        private void portComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            var selectedItem = portComboBox.SelectedItem;
            RescanComPorts();
            // Items are strings, which compare by value, so the same port name found in the new
            // list is selected again.
            portComboBox.SelectedItem = selectedItem;
        }

        private void RescanComPorts()
        {
            portComboBox.Items.Clear();
            var ports = Utilities.GetPortNamesSortedByNumber();
            portComboBox.Items.AddRange(ports.Cast<object>().ToArray());
            // MaxDropDownItems may not be below 1, so with no ports found the value 0 becomes 1.
            portComboBox.MaxDropDownItems = Math.Max(ports.Length, 1);
            if (portComboBox.Items.Count > 0)
                portComboBox.SelectedIndex = 0;
        }

	    public event EventHandler<ComPortSelectedEventArgs> ComPortSelected;
	    /// <summary>
	    /// The null check covers the case where nothing has subscribed yet.
	    /// </summary>
	    private void OnComPortSelected(ComPortSelectedEventArgs e)
	    {
		    if (ComPortSelected != null)
			    ComPortSelected(this, e);
	    }

        private void connectButton_Click(object sender, EventArgs e)
        {
            // The connection state exists only as the button's text, so Resources.Connect must
            // match the text it shows.
            if ((connectButton.Text == Resources.Connect))
            {
                connectButton.Text = Resources.Disconnect;
                // Disabling the combo box while connected stops the port name from changing under
                // an open connection.
                portComboBox.Enabled = false;
                GpsSerialPort.Instance.OnConnectPressed();
            }
            else
            {
                GpsSerialPort.Instance.OnDisconnectPressed();
                connectButton.Text = Resources.Connect;
                portComboBox.Enabled = true;
            }
        }

	    /// <summary>
	    /// Called by MainForm after an error has closed the port, so the button and combo box match
	    /// the closed state.
	    /// </summary>
	    public void UpdateGuiOnClose()
	    {
			connectButton.Text = Resources.Connect;
			portComboBox.Enabled = true;
	    }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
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

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button connectButton;
        private System.Windows.Forms.ComboBox portComboBox;
    }
}
