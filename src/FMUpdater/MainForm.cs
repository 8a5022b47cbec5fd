/*
 * Picks a firmware file from the executable's folder, decodes it into memory and lists the IMEIs
 * and firmware versions it accepts. It then lets the user connect to a device over the shared
 * GpsSerialPort and send the update. The constructor does all the loading and exits the process if
 * no file is found, the file choice is cancelled or decoding fails. Port events fill the IMEI and
 * firmware text boxes, and UpdateButton_Click checks both values against the lists before
 * SendUpdate opens the transfer dialog with the decoded bytes. A list holding only its "All ...
 * are updateable" entry means the firmware sets no limit, and the checks treat that entry as a
 * pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using FMUpdater.Properties;
using FirmwareUpdated.Protocol;
using Jalterex.DecryptFirmware;
using Jalterex.Logging;
using System.Reflection;

namespace FMUpdater
{
	public class MainForm : Form
	{
		private const string publicKey = "<RSAKeyValue><Modulus>wkpJUx9NZ0XT6PHUmkaqCwSQMfye20JfeGd4fmaqFDb4UbAvcbtSXVYvp+YUvzoVoAZIKZpa3qIz3fYLExZKzZ55/QNHA9t1SvNngredvRmYygNxtG9b8FFWWwnBcOCXoOwdz1Re6xb/C+3DYY//c+R+3ToW81Eb+gmbEY9wZnM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		/// <summary>
		/// Decoded firmware bytes, built once in the constructor from the chosen file and handed by
		/// SendUpdate to the transfer form.
		/// </summary>
		private readonly byte[] _sendData;
		/// <summary>
		/// Set by each constructor call, so Instance returns the most recently created form.
		/// </summary>
		private static MainForm _instance;

		public MainForm()
		{
			_instance = this;
			_log = LogManager.GetLogger(GetType());
			if (_log.IsDebugEnabled)
				_log.Debug("Creating MainForm.");
			InitializeComponent();
			softwareVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			Text += string.Format(", Version {0}", softwareVersion);
			// The port is a shared instance, so the Connect and Disconnect buttons in
			// PortConnectUserControl reach the handlers below through it.
			_port = GpsSerialPort.Instance;
			_port.DeviceFound += _port_DeviceFound;
			_port.ConnectPressed += _port_connectPressed;
			_port.DisconnectPressed += _port_disconnectPressed;
			_port.ImeiReceived += _port_ImeiReceived;
			_port.CodeVersionReceived += _port_CodeVersionReceived;
			portConnectUserControl1.ComPortSelected += portConnectUserControl_ComPortSelected;
			_port.Error += _port_Error;
			_port.Timeout += _port_Timeout;
			if (_log.IsDebugEnabled)
				_log.Debug("MainForm created.");

			var ms = new MemoryStream();
			// Only names containing ".e." in the executable's folder count as firmware. For
			// example, two matches open FirmwareSelectionForm, and closing it without a choice
			// ends the process before the form is shown.
			var fileNames = Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath), "*.e.*");
			var errorMessage = string.Empty;
			var showErrorMessage = false;
			if (fileNames.Length == 0)
			{
				errorMessage = "Firmware file not found!";
				showErrorMessage = true;
			}
			else if (fileNames.Length > 1)
			{
				using (var fileSelectionForm = new FirmwareSelectionForm(fileNames))
				{
					var result = fileSelectionForm.ShowDialog(this);
					if (result == DialogResult.OK && !string.IsNullOrEmpty(fileSelectionForm.SelectedFirmwarePath))
					{
						_filename = fileSelectionForm.SelectedFirmwarePath;
					}
					else
					{
						Environment.Exit(0);
					}
				}
			}
			else
			{
				_filename = fileNames[0];
			}
			if (showErrorMessage)
			{
				Log.Warn(errorMessage);
				MessageBox.Show(this, string.Format(errorMessage), "ERROR!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				Environment.Exit(0);
			}
			filenameTextBox.Text = _filename;
			// Putting the caret at the end scrolls the read-only box so that the end of a long
			// path, with the file name, stays visible.
			filenameTextBox.SelectionStart = filenameTextBox.TextLength;
			_port.UpdatePortByFileName(_filename);
			decodeFile(_filename, ms);
			// MemoryStream.ToArray still returns the contents after Close, so the buffer can be
			// read once the stream is closed.
			ms.Close();
			var rawData = ms.ToArray();
			var res = getValidImeiList(rawData);
			// An empty list is shown as a sentinel entry. CheckImei, CheckFwVersion and
			// UpdateButton_Click look for this exact text, so any change to it must be made in
			// every one of those places.
			if (res.Length == 0)
				ImeiListBox.Items.Add("All devices are updateable");
			else
				foreach (var item in res)
					ImeiListBox.Items.Add(item);
			res = getValidFwareList(rawData);
			if (res.Length == 0)
				FWVListBox.Items.Add("All versions are updateable");
			else
				foreach (var item in res)
					FWVListBox.Items.Add(item);
			_sendData = getDecodedData(rawData);
		}

		private void portConnectUserControl_ComPortSelected(object sender, PortConnectUserControl.ComPortSelectedEventArgs e)
		{
			_port.PortName = e.PortName;
		}

		public static MainForm Instance
		{
			get { return _instance; }
		}


		private void _port_ImeiReceived(object sender, ImeiReceivedEventArgs e)
		{
			MethodInvoker m = delegate
			{
				ImeiTextBox.Text = string.IsNullOrEmpty(e.Imei) ? "" : e.Imei;
			};
			// Invoke runs the delegate on the thread that owns the form and waits for it, so the
			// handler can set the text box whichever thread raises the event.
			Invoke(m);
		}


		private void _port_DeviceFound(object sender, DeviceFoundEventArgs e)
		{
			if (!e.Found)
			{
				MethodInvoker m = delegate
				{
					// An open port means the port worked but no device answered. Otherwise the
					// port itself could not be opened.
					var errorMessage = _port.IsOpen
						? "Device not found!"
						: "Can't open the selected port!";
					MessageBox.Show(this, string.Format(errorMessage, _port.PortName), "Device not found!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				};
				Invoke(m);
			}
		}

		private void _port_Timeout(object sender, EventArgs e)
		{
			MessageBox.Show(Resources.Timeout);
		}

		private void _port_Error(object sender,GpsSerialPortErrorEventArgs e)
		{
			if (e.Error != null)
			{
				MethodInvoker m = delegate
				{
					// The connect control is reset only when Close reports that it closed the
					// port.
					if (_port.Close())
					{
						portConnectUserControl1.UpdateGuiOnClose();
					}
					MessageBox.Show(this, e.Error.Message, Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				};
				Invoke(m);
			}
		}

		private void _port_CodeVersionReceived(object sender, CodeVersionReceivedEventArgs e)
		{
			MethodInvoker m = delegate
			{
				FWTextBox.Text = string.IsNullOrEmpty(e.CodeVersion.ToString()) ? "" : e.CodeVersion.ToString();
			};
			Invoke(m);
		}

		private void _port_disconnectPressed(object sender, EventArgs e)
		{
			if (_port.IsOpen)
				_port.Close();
			statusBarLabel.Text = "";
			MethodInvoker m = delegate
			{
				FWTextBox.Text = "";
				ImeiTextBox.Text = "";
			};
			Invoke(m);
		}

		private void _port_connectPressed(object sender, EventArgs e)
		{
			FWTextBox.Text = "";
			// If the periodic info request fails, the disconnect path closes the port and clears
			// both text boxes.
			if (!_port.GetPeriodicInfo())
				_port_disconnectPressed(sender, e);
		}

		private byte[] getDecodedData(byte[] rawData)
		{
			return Firmware.GetFirmwareData(rawData);
		}

		private string[] getValidFwareList(byte[] rawData)
		{
			return Firmware.GetValidFirmwareList(rawData);
		}

		private string[] getValidImeiList(byte[] rawData)
		{
			return Firmware.GetValidImeiList(rawData);
		}

		private void decodeFile(string filename, MemoryStream ms)
		{
			try
			{
				Firmware.Decode(filename, ms);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString());
				// As with no file, the form is never shown without a loaded firmware file.
				Environment.Exit(0);
			}
		}

		private void CloseButton_Click(object sender, EventArgs e)
		{
			_port.Close();
			Environment.Exit(0);
		}

		private void UpdateButton_Click(object sender, EventArgs e)
		{
			statusBarLabel.Text = "";
			var imeiExist = ImeiTextBox.Text != "";
			// With no IMEI received, selecting the sentinel entry in the IMEI list still lets the
			// update go ahead. A firmware version must still have been received.
			if (!imeiExist && ImeiListBox.SelectedItem != null && ImeiListBox.SelectedItem.ToString() == "All devices are updateable")
				imeiExist = true;
			if (FWTextBox.Text != "" && imeiExist)
			{
				// A busy port stops the update here with the same message as a missing device.
				if (_port.IsBusy)
				{
					var errorMessage = _port.IsOpen
						? "Device not found!"
						: "Can't open the selected port!";
					MessageBox.Show(this, string.Format(errorMessage, _port.PortName), "Device not found!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

				// Both checks must pass. Because of short-circuit evaluation, CheckFwVersion is
				// not called when CheckImei fails.
				if (CheckImei() && CheckFwVersion())
					SendUpdate();
				else
					MessageBox.Show(this, string.Format("Device imei or firmware version \n are not found in the lists!"), "Update canceled!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			else
				statusBarLabel.Text = "Imei or FW version is not received. Try reconnect.";
		}

		private void SendUpdate()
		{
			// For example, "C:\fw\abc.e.bin" gives "abc.e" plus ".CFW", which is "abc.e.CFW".
			// Running this again on that result yields the same name, because with no backslash
			// the start becomes 0.
			var shortFileNameStart = _filename.LastIndexOf("\\") + 1;
			_filename = _filename.Substring(shortFileNameStart, _filename.LastIndexOf(".") - shortFileNameStart) + ".CFW";
			using (var fileTransmissionForm = new FileTransmissionForm(_sendData, _filename))
			{
				fileTransmissionForm.ShowDialog(this);
			}
		}

		/// <summary>
		/// ListBox.FindStringExact is a case-insensitive whole-entry match returning -1 on no
		/// match. A received IMEI therefore passes only if an entry equals it.
		/// </summary>
		private bool CheckImei()
		{
			// The sentinel is in the list only when the firmware named no IMEIs, so finding it
			// lets any device pass.
			if (ImeiListBox.FindString("All devices are updateable") != -1)
				return true;
			if (ImeiListBox.FindStringExact(ImeiTextBox.Text) != -1)
				return true;
			return false;
		}

		/// <summary>
		/// Same whole-entry match as CheckImei, applied to the firmware version text.
		/// </summary>
		private bool CheckFwVersion()
		{
			if (FWVListBox.FindString("All versions are updateable") != -1)
				return true;
			if (FWVListBox.FindStringExact(FWTextBox.Text) != -1)
				return true;
			return false;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout that creates and places the controls and wires the Update and Close
		/// clicks. The constructor calls it before it touches any control.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.ImeiListBox = new System.Windows.Forms.ListBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.FWVListBox = new System.Windows.Forms.ListBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.FWVlabel = new System.Windows.Forms.Label();
			this.ImeiLabel = new System.Windows.Forms.Label();
			this.FWTextBox = new System.Windows.Forms.TextBox();
			this.ImeiTextBox = new System.Windows.Forms.TextBox();
			this.portConnectUserControl1 = new FMUpdater.PortConnectUserControl();
			this.UpdateButton = new System.Windows.Forms.Button();
			this.CloseButton = new System.Windows.Forms.Button();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.statusBarLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.filenameLabel = new System.Windows.Forms.Label();
			this.filenameTextBox = new System.Windows.Forms.TextBox();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.statusStrip1.SuspendLayout();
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
			this.ImeiListBox.Dock = System.Windows.Forms.DockStyle.Fill;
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
			this.FWVListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.FWVListBox.FormattingEnabled = true;
			this.FWVListBox.Location = new System.Drawing.Point(3, 16);
			this.FWVListBox.Name = "FWVListBox";
			this.FWVListBox.ScrollAlwaysVisible = true;
			this.FWVListBox.Size = new System.Drawing.Size(219, 261);
			this.FWVListBox.TabIndex = 0;
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.FWVlabel);
			this.groupBox3.Controls.Add(this.ImeiLabel);
			this.groupBox3.Controls.Add(this.FWTextBox);
			this.groupBox3.Controls.Add(this.ImeiTextBox);
			this.groupBox3.Controls.Add(this.portConnectUserControl1);
			this.groupBox3.Location = new System.Drawing.Point(15, 324);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(320, 106);
			this.groupBox3.TabIndex = 4;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Connect to the device";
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
			// portConnectUserControl1
			// 
			this.portConnectUserControl1.Location = new System.Drawing.Point(38, 71);
			this.portConnectUserControl1.Name = "portConnectUserControl1";
			this.portConnectUserControl1.Size = new System.Drawing.Size(276, 28);
			this.portConnectUserControl1.TabIndex = 0;
			// 
			// UpdateButton
			// 
			this.UpdateButton.Location = new System.Drawing.Point(341, 367);
			this.UpdateButton.Name = "UpdateButton";
			this.UpdateButton.Size = new System.Drawing.Size(128, 23);
			this.UpdateButton.TabIndex = 8;
			this.UpdateButton.Text = "Update";
			this.UpdateButton.UseVisualStyleBackColor = true;
			this.UpdateButton.Click += new System.EventHandler(this.UpdateButton_Click);
			// 
			// CloseButton
			// 
			this.CloseButton.Location = new System.Drawing.Point(341, 398);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(128, 23);
			this.CloseButton.TabIndex = 9;
			this.CloseButton.Text = "Close";
			this.CloseButton.UseVisualStyleBackColor = true;
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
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
			// 
			// filenameLabel
			// 
			this.filenameLabel.AutoSize = true;
			this.filenameLabel.Location = new System.Drawing.Point(15, 15);
			this.filenameLabel.Name = "filenameLabel";
			this.filenameLabel.Size = new System.Drawing.Size(49, 13);
			this.filenameLabel.TabIndex = 11;
			this.filenameLabel.Text = "Filename";
			// 
			// filenameTextBox
			// 
			this.filenameTextBox.Location = new System.Drawing.Point(68, 12);
			this.filenameTextBox.Name = "filenameTextBox";
			this.filenameTextBox.ReadOnly = true;
			this.filenameTextBox.Size = new System.Drawing.Size(372, 20);
			this.filenameTextBox.TabIndex = 12;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(484, 462);
			this.Controls.Add(this.filenameTextBox);
			this.Controls.Add(this.filenameLabel);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.UpdateButton);
			this.Controls.Add(this.groupBox3);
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
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ListBox ImeiListBox;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ListBox FWVListBox;
		private System.Windows.Forms.GroupBox groupBox3;
		private PortConnectUserControl portConnectUserControl1;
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
		/// Holds the full path set in the constructor until SendUpdate replaces it with the short
		/// .CFW name.
		/// </summary>
		private string _filename = "";
		/// <summary>
		/// Set by its field initializer before the constructor body runs, so the constructor's
		/// missing-file warning can use it.
		/// </summary>
		private readonly ILog Log = Jalterex.Logging.LogManager.GetLogger(typeof (MainForm));
		private ILog _log;
		private readonly GpsSerialPort _port;
		/// <summary>
		/// Static, so every form shares the version read by the last one constructed, which is
		/// appended to the title.
		/// </summary>
		private static Version softwareVersion;
	}
}
