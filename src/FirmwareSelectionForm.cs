/*
 * A modal picker that lists firmware paths by file name alone and gives back the full path of the
 * selection. A list index maps straight to _paths, and the two stay aligned because items are
 * added only here, in the order of the paths. The first entry is preselected when there is one.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Jalterex.FirmwareUpdater
{
    /// <summary>
    /// Lets the user choose one of several firmware files by name.
    /// </summary>
    public sealed class FirmwareSelectionForm : Form
    {
        private readonly string[] _paths;

        private ListBox firmwareListBox;
        private Button okButton;
        private Button cancelButton;

        public FirmwareSelectionForm(string[] paths)
        {
            _paths = paths;
            InitializeComponent();

            foreach (string path in paths)
            {
                firmwareListBox.Items.Add(Path.GetFileName(path));
            }

            if (firmwareListBox.Items.Count > 0)
            {
                firmwareListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The full path of the chosen file, or null when none is chosen.
        /// </summary>
        public string SelectedFirmwarePath => firmwareListBox.SelectedIndex < 0 ? null : _paths[firmwareListBox.SelectedIndex];

        private void InitializeComponent()
        {
            firmwareListBox = new ListBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            //
            // firmwareListBox
            //
            firmwareListBox.Location = new System.Drawing.Point(12, 12);
            firmwareListBox.Name = "firmwareListBox";
            firmwareListBox.Size = new System.Drawing.Size(360, 160);
            firmwareListBox.TabIndex = 0;
            //
            // okButton
            //
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new System.Drawing.Point(216, 180);
            okButton.Name = "okButton";
            okButton.Size = new System.Drawing.Size(75, 23);
            okButton.TabIndex = 1;
            okButton.Text = "OK";
            //
            // cancelButton
            //
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new System.Drawing.Point(297, 180);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new System.Drawing.Size(75, 23);
            cancelButton.TabIndex = 2;
            cancelButton.Text = "Cancel";
            //
            // FirmwareSelectionForm
            //
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(384, 215);
            Controls.Add(firmwareListBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FirmwareSelectionForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Select firmware file";
            ResumeLayout(false);
        }
    }
}
